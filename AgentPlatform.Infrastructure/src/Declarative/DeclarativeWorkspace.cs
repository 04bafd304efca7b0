/*
 * Holds a single setting, MaxPublicationScope, which defaults to AccessScope.Global.
 */
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Declarative;

public sealed record DeclarativeWorkspace(AccessScope MaxPublicationScope = AccessScope.Global);
