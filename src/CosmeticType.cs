namespace CaddiesBattle
{
    /// <summary>
    /// The enum member names are part of the PlayerPrefs keys built by EquipKey, so renaming one
    /// loses the saved choice for that type.
    /// </summary>
    public enum CosmeticType
    {
        Skin,      // apparence du caddie
        CartPaint, // peinture des caddies
        Cloud      // nuage
    }
}
