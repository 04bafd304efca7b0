/*
 * Immutable value describing a device's name, memory size, GPU presence and CPU core count.
 */
namespace AgentPlatform.Abstractions;

public sealed record DeviceProfile(string Name, int MemoryMb, bool HasGpu, int CpuCores);
