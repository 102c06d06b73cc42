using System;
using System.Collections.Generic;

namespace FENVINIX.Foundation;

/// <summary>
/// Runs device discovery over UDP and TCP and exposes the devices it has found.
/// </summary>
public interface IDiscoveryService
{
    // enumerator for devices in discovery list (initialized devices will be marked as active and complete)
    IEnumerable<IDiscoveredDevice> Devices { get; }

    // device network state changed callback
    Action<IDiscoveredDevice, DeviceDefinitions.NetworkState, DeviceDefinitions.NetworkState>? NetworkStateChangedCallback { get; set; }

    // set reply port in discovery packet
    ushort ReplyPort { set; }

    // set the mode bits in discovery packet
    DeviceDefinitions.Mode Mode { set; }
    
    // enables periodic broadcasting of discovery packets
    bool SendDiscos { get; set; }
    
    // enables sending reply discovery packets to specific devices
    bool ReplyDiscos { get; set; }

    // gets/sets the time in milliseconds between sending discovery protocol packets
    uint UdpDiscoInterval { get; set; }
    /// <summary>
    /// Both intervals are in milliseconds and should stay within the Discovery min and max bounds.
    /// </summary>
    uint TcpDiscoInterval { get; set; }

    // gets/sets the time in milliseconds that a device will wait for a reply after it sends a discovery packet
    uint ReplyTimeout { get; set; }
    
    // gets/sets the time in milliseconds that a device will wait for a reply after it sends a lock step packet
    uint LockStepTimeout { get; set; }
    
    // pauses the discovery process
    void Pause();
    
    // resumes the discovery process
    void Resume();

    // resets the discovery service
    void Reset();

    // enables/disables TCP discovery, either globally or for specific devices
    void EnableTcpDisco();
    /// <summary>
    /// Turns off TCP discovery for every device; the string array overloads act on named devices
    /// only.
    /// </summary>
    void DisableTcpDisco();
    void EnableTcpDisco(string[] devices);
    void DisableTcpDisco(string[] devices);
    
    // queries whether TCP discovery has been disabled for a specific device
    bool IsTcpDiscoDisabled(string device);

    // device notified requests
    Func<VerificationCodeInfo, bool>? VerificationCodeReplyCallback { get; set; }
    /// <summary>
    /// Reply callbacks handle responses and request callbacks handle incoming requests; the bool
    /// returned is the handler's result.
    /// </summary>
    Func<VerificationCodeInfo, bool>? VerificationCodeRequestCallback { get; set; }
    
    Func<AuthenticateInfo, bool>? AuthenticateReplyCallback { get; set; }
    Func<AuthenticateInfo, bool>? AuthenticateRequestCallback { get; set; }
    
    Func<StartTlsInfo, bool>? StartTlsReplyCallback { get; set; }
    Func<StartTlsInfo, bool>? StartTlsRequestCallback { get; set; }
    
    /// <summary>
    /// The reboot target is given by MAC address.
    /// </summary>
    void SendRebootRequest(string mac);
    Func<RebootInfo, bool>? RebootReplyCallback { get; set; }
    Func<RebootInfo, bool>? RebootRequestCallback { get; set; }

    /// <summary>
    /// Locate and identify share one info type, LocateIdentifyInfo.
    /// </summary>
    void SendLocateRequest(LocateIdentifyInfo info);
    Func<LocateIdentifyInfo, bool>? LocateReplyCallback { get; set; }
    Func<LocateIdentifyInfo, bool>? LocateRequestCallback { get; set; }

    void SendIdentifyRequest(LocateIdentifyInfo info);
    Func<LocateIdentifyInfo, bool>? IdentifyReplyCallback { get; set; }
    Func<LocateIdentifyInfo, bool>? IdentifyRequestCallback { get; set; }
}
