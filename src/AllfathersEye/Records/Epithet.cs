namespace AllfathersEye.Records
{
    /// <summary>A title a viewer has earned; the text is "epithet." + Id.</summary>
    public sealed class Epithet
    {
        public string Id = "";

        /// <summary>Titles are listed heaviest first.</summary>
        public int Weight;
    }
}
