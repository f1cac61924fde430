namespace AllfathersEye
{
    /// <summary>The language the mod speaks in. Viewers are understood in both either way.</summary>
    public enum ModLanguage
    {
        /// <summary>Follows Valheim: German gets German, everything else English.</summary>
        Game,

        /// <summary>
        /// Always English, whatever language Valheim itself is set to.
        /// </summary>
        English,

        Deutsch
    }
}
