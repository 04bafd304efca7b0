/*
 * Token budget split by context section; Total adds all five, and History defaults to zero.
 */
namespace AgentPlatform.Abstractions
{
    public sealed record TokenAllocation(int Instructions, int Memories, int WorkspaceItems, int Evidence, int History = 0)
    {
        public int Total => Instructions + Memories + WorkspaceItems + Evidence + History;
    }
}
