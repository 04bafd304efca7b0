/*
 * Immutable model description: identity, provider, placement, capabilities and context limit, with
 * optional quantization and device.
 */
namespace AgentPlatform.Abstractions;

public sealed record ModelDescriptor(
    ModelId Id,
    string Provider,
    ModelPlacement Placement,
    IReadOnlySet<ModelCapability> Capabilities,
    int MaxContextTokens,
    QuantizationMode Quantization = QuantizationMode.ProviderManaged,
    DeviceProfile? Device = null);
