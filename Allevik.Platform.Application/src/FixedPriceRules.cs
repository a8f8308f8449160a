namespace Allevik.Platform.Application;

public static class FixedPriceRules
{
    /// <summary>
    /// The net sale price: cost raised by the margin percentage. Example: cost 100 at margin 20 gives 120.
    /// </summary>
    public static decimal Suggest(decimal cost, decimal margin) => cost * (1 + margin / 100m);
}
