/*
 * Sealed exception that forwards a message and an optional inner exception to Exception.
 */
using System;

namespace AgentPlatform.Infrastructure.Declarative;

public sealed class DeclarativeConfigException : Exception
{
    public DeclarativeConfigException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
