using System;
using System.Threading.Tasks;

namespace FENVINIX.Foundation;

/// <summary>
/// The device this host runs, with its storage, driver and services.
/// </summary>
public interface ILocalDevice
{
    IStorage Storage { get; }
    IDriver Driver { get; }
    
    /// <summary>
    /// Task for the running driver IO; DriverIoContinue is the continuation to run once it ends.
    /// </summary>
    Task DriverIo { get; }
    Action<Task>? DriverIoContinue { get; set; }
    
    IDiscoveryService DiscoveryService { get; }
    IFileTransferService FileTransferService { get; }

    // lifecycle
    void Initialize(IStorage storage);
    /// <summary>
    /// Pairs with Initialize; storage is supplied at initialize time.
    /// </summary>
    void Uninitialize();

    // device io startup
    void StartIo();
    
    // device command and rawCommand callback
    Func<CommandInfo, (bool, string)>? ExecuteCommandCallback { get; set; }

    // network interface callback
    Func<SetIpInfo, bool>? SetIpCallback { get; set; }
    
    // firmware update callbacks
    Func<string, (bool, string)>? EnterFirmwareUpdateModeCallback { get; set; }
}
