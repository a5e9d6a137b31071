namespace OathboundAddon
{
    /// <summary>
    /// The wolf companion's stances. Cards 0 to 2 of the command window are cast straight to this enum, so
    /// the order follows the cards.
    /// </summary>
    public enum WolfStance
    {
        FreeHunt,
        Stay,
        Heel
    }
}
