using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FENVINIX.Foundation;

/// <summary>
/// Client-side view of one device found by discovery, with its connection and messaging.
/// </summary>
public interface IDiscoveredDevice
{
    // discovery info data and time
    DateTime DiscoveryInfoTime { get; }
    /// <summary>
    /// Tells which DiscoveryInfo fields hold valid data; read only the fields whose bits are set.
    /// </summary>
    DiscoveryInfoMask DiscoveryInfoMask { get; }
    DiscoveryInfo DiscoveryInfo { get; }
    
    // current or previous network state
    DeviceDefinitions.NetworkState NetworkState { get; }
    /// <summary>
    /// Kept next to NetworkState so a transition can be seen without a callback.
    /// </summary>
    DeviceDefinitions.NetworkState PreviousNetworkState { get; }
    
    // network state changed callback
    Action<DeviceDefinitions.NetworkState, DeviceDefinitions.NetworkState>? NetworkStateChangedCallback { get; set; }

    // current or previous connected state
    bool IsConnected { get; }
    /// <summary>
    /// Lets a caller spot a connect or disconnect edge by comparing with IsConnected.
    /// </summary>
    bool PreviousIsConnected { get; }
    
    // network state queries
    bool IsDirectlyConnected { get; }
    /// <summary>
    /// These queries describe the connection path; more than one may be true at once.
    /// </summary>
    bool IsProxyConnected { get; }
    bool IsRedundantlyConnected { get; }
    bool IsFullyConnected { get; }
    bool IsStaticRoute { get; }

    // connection commands
    void Connect();
    void Disconnect();
    
    // parameter messaging
    void GetParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback);                                                                                                    /// gets info for the asset
    /// <summary>
    /// Results come back through the callback as a ParameterInfo array rather than as a return
    /// value.
    /// </summary>
    void SetParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback);                                                                                                    /// sets info for the asset
    void SubscribeParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback);                                                                                              /// subscribes to info for the asset
    /// <summary>
    /// Overload that subscribes by container JSON instead of a list of parameters.
    /// </summary>
    void SubscribeParameters(string containerJson, Action<ParameterInfo[]> callback);                                                                                                               /// subscribes to info for an object by container path
    void UnsubscribeParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback);                                                                                            /// unsubscribes to info for the asset
    /// <summary>
    /// Pairs with the container JSON subscribe; pass the same JSON that was used to subscribe.
    /// </summary>
    void UnsubscribeParameters(string containerJson, Action<ParameterInfo[]> callback);                                                                                                             /// unsubscribes to info for an object by container path

    // poll parameters to publish
    Action<ParameterInfo[]>? PublishParametersCallback { get; set; }
    
    // poll request and notify (polling must be supported by driver and device)
    void SubscribePoll(string poll, string format, IEnumerable<string> parameters, Action<string, bool, string, string[]> callback);
    /// <summary>
    /// The callback reports success and a message for the named poll.
    /// </summary>
    void UnsubscribePoll(string poll, Action<bool, string> callback);
    /// <summary>
    /// Triggers the named poll once; results arrive through PollCallback.
    /// </summary>
    void Poll(string poll);
    
    // poll request and notify (polling must be supported by driver and device)
    Action<string, JsonElement>? PollCallback { get; set; }
    
    // command and file transfer
    void ExecuteCommand(CommandInfo command, Action<CommandInfo> callback);                                                                                                                         /// executes a device-specific command
    /// <summary>
    /// Sends a raw string and hands the raw response string to the callback.
    /// </summary>
    void ExecuteRawCommand(string command, Action<string> callback);                                                                                                                                /// executes a device-specific raw command with response
    /// <summary>
    /// blockSize sets the transfer chunk size; the callback gets success and a message.
    /// </summary>
    void SendFile(string local, string remote, uint blockSize, Action<bool, string> callback);                                                                                                      /// sends a file to the asset
    /// <summary>
    /// Has no callback; the outcome is reported through the callback passed to SendFile.
    /// </summary>
    void CancelSendFile();
    void ReceiveFile(string local, string remote, uint blockSize, Action<bool, string> callback);                                                                                                   /// receives a file from the asset
}
