using Microsoft.Extensions.AI;

namespace zalledor.AI;

/// <summary>
/// Pays per million tokens at one rate.
/// </summary>
public class PerMillionTokensPricing : IPricingStrategy
{
  private readonly decimal _UsdPerMillionTokens;

  public PerMillionTokensPricing(decimal usdPerMillionTokens)
  {
    _UsdPerMillionTokens = usdPerMillionTokens;
  }

  public decimal CalculateCost(long tokens) => tokens * _UsdPerMillionTokens / 1_000_000m;
}

public class AiModel
{
  public AiModel(string name, IPricingStrategy inputPricing, IPricingStrategy outputPricing)
  {
    Name = name;
    InputPricing = inputPricing;
    OutputPricing = outputPricing;
  }

  public string Name { get; }
  public IPricingStrategy InputPricing { get; }
  public IPricingStrategy OutputPricing { get; }

  /// <summary>
  /// USD cost of a reply: input and output tokens each at their own price.
  /// </summary>
  public decimal CalculateCost(UsageDetails usage)
  {
    return InputPricing.CalculateCost(usage.InputTokenCount ?? 0) + OutputPricing.CalculateCost(usage.OutputTokenCount ?? 0);
  }
}

/// <summary>
/// The models AddAiServices registers (by the same key), with their list prices per million tokens.
/// </summary>
public static class AiModels
{
  private static readonly Dictionary<string, AiModel> _Models = new[]
  {
    Model("grok-3-mini", 0.30m, 0.50m),
    Model("grok-3", 3m, 15m),
    Model("grok-4", 3m, 15m),
    Model("gpt-4.1-mini", 0.40m, 1.60m),
    Model("gpt-5-mini", 0.25m, 2m),
    Model("gpt-5-nano", 0.05m, 0.40m),
    Model("gpt-5", 1.25m, 10m),
    Model("gemini-2.5-pro", 1.25m, 10m),
    Model("gemini-2.5-flash", 0.30m, 2.50m),
    Model("gemini-2.5-flash-lite", 0.10m, 0.40m),
  }.ToDictionary(m => m.Name);

  private static AiModel Model(string name, decimal inputUsdPerMillion, decimal outputUsdPerMillion)
  {
    return new AiModel(name, new PerMillionTokensPricing(inputUsdPerMillion), new PerMillionTokensPricing(outputUsdPerMillion));
  }

  public static bool IsGemini(string model) => model.StartsWith("gemini", StringComparison.OrdinalIgnoreCase);

  public static AiModel GetAiModel(string model)
  {
    if (!_Models.TryGetValue(model, out var aiModel))
    {
      throw new ArgumentException($"Unknown AI model {model}", nameof(model));
    }
    return aiModel;
  }
}
