/*
 * Exception for trust violations; because it derives from InvalidOperationException, handlers for
 * that type also catch it.
 */
namespace AgentPlatform.Abstractions;

public sealed class TrustViolationException : InvalidOperationException
{
    public TrustViolationException(string message) : base(message) { }
}
