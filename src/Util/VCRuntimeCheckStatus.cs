/*
 * Three outcomes of a runtime check: acceptable, absent or outdated, or undetermined.
 */
namespace LorraRex.Util;

public enum VCRuntimeCheckStatus
{
    InstalledAndSupported,
    MissingOrTooOld,
    Unknown
}
