namespace AllfathersEye.Shop
{
    /// <summary>
    /// Who bought something. Optional: anything with no buyer carries an
    /// empty mark, which <see cref="IsSome"/> reports.
    /// </summary>
    public struct BuyerMark
    {
        public string Login;
        public string Name;
        public string Channel;

        public BuyerMark(string login, string name, string channel)
        {
            Login   = login ?? "";
            // An empty or null name falls back to the login, so a mark with a login always has a
            // name to show.
            Name    = string.IsNullOrEmpty(name) ? (login ?? "") : name;
            Channel = channel ?? "";
        }

        /// <summary>True when there is a buyer to attribute to.</summary>
        public bool IsSome => !string.IsNullOrEmpty(Login);
    }
}
