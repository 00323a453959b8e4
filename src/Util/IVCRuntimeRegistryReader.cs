/*
 * Try-pattern contract reporting whether the x64 runtime is installed, plus a possibly null
 * version.
 */
namespace LorraRex.Util;

public interface IVCRuntimeRegistryReader
{
    bool TryReadX64Runtime(out bool isInstalled, out string? version);
}
