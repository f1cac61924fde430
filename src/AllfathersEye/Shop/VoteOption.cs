namespace AllfathersEye.Shop
{
    /// <summary>One answer of a vote: the letter chat types and the action it buys.</summary>
    public sealed class VoteOption
    {
        public string Letter = "";

        public string ActionId = "";
    }

    /// <summary>Which shelf a vote's options are drawn from.</summary>
    public enum VoteMood
    {
        /// <summary>From every category.</summary>
        Mixed,

        Blessing,

        Wrath,

        Mischief
    }
}
