using UnityEngine;

namespace AllfathersEye.Shop
{
    /// <summary>A player a raid can be called on, with the letter viewers answer with.</summary>
    internal sealed class RaidTarget
    {
        public string Letter = "";

        public string Name = "";

        public Vector3 Position;
    }
}
