/*
 * Bundles a model request's instructions, goal, evidence, permitted tools and token budget into
 * one immutable record, and refuses construction when any instruction item's trust ranks below
 * UserInstruction.
 */
using System.Collections.Generic;

namespace AgentPlatform.Abstractions
{
    public sealed record ModelContext
    {
        public ModelContext(
            IReadOnlyList<ContextItem> instructions,
            AgentGoal goal,
            IReadOnlyList<ContextItem> evidence,
            IReadOnlyList<ToolDefinition> allowedTools,
            TokenAllocation tokens)
        {
            foreach (ContextItem item in instructions)
            {
                // The ordinal comparison assumes TrustLevel ranks UserInstruction and SystemPolicy
                // at or above every weaker level; the first failing item aborts construction, so
                // no partial context is ever created.
                if (item.Trust < TrustLevel.UserInstruction)
                {
                    throw new TrustViolationException(
                        $"Context item '{item.Section}' with trust {item.Trust} cannot be placed in the instruction slot. " +
                        "Only UserInstruction or SystemPolicy content may instruct the model.");
                }
            }

            Instructions = instructions;
            Goal = goal;
            // Evidence items get no trust check, so low-trust content can appear here but never
            // among the instructions.
            Evidence = evidence;
            AllowedTools = allowedTools;
            Tokens = tokens;
        }

        public IReadOnlyList<ContextItem> Instructions { get; }

        public AgentGoal Goal { get; }

        public IReadOnlyList<ContextItem> Evidence { get; }

        public IReadOnlyList<ToolDefinition> AllowedTools { get; }

        public TokenAllocation Tokens { get; }
    }
}
