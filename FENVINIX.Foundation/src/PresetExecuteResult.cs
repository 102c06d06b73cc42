/*
 * Success is zero, and each other value names why running a preset did not succeed.
 */
namespace FENVINIX.Foundation;

public enum PresetExecuteResult {
    Success,
    InternalError,
    NoPresets,
    NoType,
    NoGroup,
    NoPreset,
    NoParameters,
    NoChanges
};
