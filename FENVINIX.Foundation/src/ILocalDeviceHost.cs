using System;

namespace FENVINIX.Foundation;

/// <summary>
/// Hosts one device, its storage and services, each with its own lifecycle state and change event.
/// </summary>
public interface ILocalDeviceHost
{
    // display name
    string DisplayName { get; }
    /// <summary>
    /// Fires with the new name whenever DisplayName changes.
    /// </summary>
    event Action<string>? DisplayNameChanged;
    
    // the host has a lifecycle
    LocalDeviceHostDefinitions.LifecycleState LifecycleState { get; }
    event Action<LocalDeviceHostDefinitions.LifecycleState>? LifecycleStateChanged;
    
    // the host's storage
    IStorage Storage { get; }

    // the storage has a lifecycle
    LocalDeviceHostDefinitions.LifecycleState StorageLifecycleState { get; }
    event Action<LocalDeviceHostDefinitions.LifecycleState>? StorageLifecycleStateChanged;

    // the host's device
    ILocalDevice Device { get; }
    
    // the device has a lifecycle
    LocalDeviceHostDefinitions.LifecycleState DeviceLifecycleState { get; }
    event Action<LocalDeviceHostDefinitions.LifecycleState>? DeviceLifecycleStateChanged;
    
    // the device (down stack through the driver) has an io state
    LocalDeviceHostDefinitions.DeviceIoState DeviceIoState { get; }
    event Action<LocalDeviceHostDefinitions.DeviceIoState>? DeviceIoStateChanged;
    
    // the host's local services: discovery, file transfer, log transfer
    IServiceProvider Services { get; }
    
    // the services have a lifecycle
    LocalDeviceHostDefinitions.LifecycleState ServicesLifecycleState { get; }
    event Action<LocalDeviceHostDefinitions.LifecycleState>? ServicesLifecycleStateChanged;

    // the device may be reset
    void Reset(LocalDeviceHostDefinitions.ResetLevel? level, bool? initiatedLocally = null);
    /// <summary>
    /// Reports each reset level as it passes through the Started and Complete phases.
    /// </summary>
    event Action<LocalDeviceHostDefinitions.ResetLevel, LocalDeviceHostDefinitions.ResetPhase>? ResetChanged;

    // device network settings
    void SetNetworkModeNonRedundant();
    /// <summary>
    /// Redundant mode takes a primary and a secondary network name; non-redundant mode takes none.
    /// </summary>
    void SetNetworkModeRedundant(string primary, string secondary);

    // start device io - will not start if already started
    void StartDeviceIo();
}
