/*
 * Plain shapes filled by JSON deserialization: list prices keyed by term code, an optional timed
 * promotion, and two release version strings.
 */
using System.Collections.Generic;

public sealed class PricingSettings
{
    public Dictionary<string, decimal> PricesUsd { get; set; }
    public PricingPromotion Promotion { get; set; }
}

public sealed class PricingPromotion
{
    public string Name { get; set; }
    public decimal PercentOff { get; set; }
    /// <summary>
    /// Kept as text; the pricing parser accepts only the exact form yyyy-MM-dd'T'HH:mm:ss'Z'.
    /// </summary>
    public string StartsUtc { get; set; }
    public string EndsUtc { get; set; }
    public string[] TermCodes { get; set; }
}

public sealed class ReleaseFeed
{
    public string BugFix { get; set; }
    public string Feature { get; set; }
}
