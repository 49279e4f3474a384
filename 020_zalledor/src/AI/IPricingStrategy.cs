namespace zalledor.AI
{
  /// <summary>
  /// Decimal keeps USD amounts free of binary floating-point rounding.
  /// </summary>
  public interface IPricingStrategy
  {
    /// <summary>
    /// Calculates cost in USD from tokens using strategy-specific pricing tiers.
    /// </summary>
    decimal CalculateCost(long tokens);
  }
}
