/*
 * Enums shared by the local device host: build configuration, lifecycle and device I/O states, and
 * reset levels and phases. ResetArgumentLevel and ResetArgumentPhase hold the strings "level" and
 * "phase", named after the last two enums.
 */
namespace FENVINIX.Foundation;

public static class LocalDeviceHostDefinitions
{
    public enum BuildConfiguration
    {
        Release,
        Debug,
        Control
    }
    
    /// <summary>
    /// Both the initializing and the uninitializing path end in either a completed state or a
    /// failed state.
    /// </summary>
    public enum LifecycleState 
    { 
        Initializing, 
        Initialized, 
        FailedToInitialize, 
        Uninitializing, 
        Uninitialized, 
        FailedToUninitialize
    }
    
    public enum DeviceIoState
    {
        NotRunning,
        Starting,
        FailedToStart,
        Running,
        Stopped,
        StoppedUnexpectedly
    }
    
    public const string ResetArgumentLevel = "level";
    public enum ResetLevel
    {
        Logs,
        Services,
        Device,
        Panel,
        Deployment,
        Config,
        System,
        Firmware,
        Factory
    }
    
    public const string ResetArgumentPhase = "phase";
    public enum ResetPhase
    {
        Started,
        Complete
    }
}
