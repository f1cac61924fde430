/*
 * Describes one shop action as plain public fields: its id, category, chat commands, default price
 * and amount, unlock tier, handler, hostility and vote exclusion.
 */
namespace AllfathersEye.Shop
{
    /// <summary>One thing a vote can buy, with its default price and amount.</summary>
    public sealed class ActionDefinition
    {
        public string Id;

        public ShopCategory Category;

        public string[] Commands;

        public int DefaultPrice;

        public int DefaultAmount;

        public BossTier UnlockedAt;

        public ActionHandler Handler;

        public bool Hostile;

        public bool NeverInVote;

        public bool HasAmount
        {
            // A zero or negative DefaultAmount means the action takes no amount.
            get { return DefaultAmount > 0; }
        }

        public string NameKey
        {
            // For example, the Id "wood" gives "shop.action.wood".
            get { return "shop.action." + Id; }
        }

        public string Parameter = "";
    }
}
