using UnityEngine;

namespace AllfathersEye.Feed
{
    /// <summary>
    /// The feed's position is kept in percent of the screen, so it stays in the
    /// same place when the resolution changes.
    /// </summary>
    public static class FeedLayout
    {
        /// <summary>An old pixel offset as a percentage of the screen side it was measured on.</summary>
        public static float PercentOf(int pixels, int screenSize)
        {
            if (screenSize <= 0)
            {
                return 0f;
            }
            return Round(Mathf.Clamp(pixels * 100f / screenSize, 0f, 100f));
        }

        /// <summary>
        /// To a tenth of a percent: finer than that moves nothing on screen, and
        /// the slider would otherwise write long fractions into the file.
        /// </summary>
        public static float Round(float percent)
        {
            return Mathf.Round(percent * 10f) / 10f;
        }
    }
}
