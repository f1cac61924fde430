namespace AllfathersEye.Shop
{
    /// <summary>What ActionRunner does to carry out an action.</summary>
    public enum ActionHandler
    {
        GiveItem,
        Heal,
        SpawnCreatures,
        StatusEffect,
        FillInventory,
        Raid
    }
}
