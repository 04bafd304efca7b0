/*
 * Holds an expression to evaluate with optional decimal places, plus an exception carrying a
 * failure code.
 */
namespace AgentPlatform.Tools.Toolkit;

public sealed record CalculateRequest(string Expression, int? Decimals = null);

public sealed class CalculationException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
