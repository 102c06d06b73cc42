/*
 * Wraps a native discovered-device pointer in a SafeHandle and mirrors the device's discovery
 * info, network state and connectivity flags. It also bridges native callbacks to managed
 * delegates. The handle starts at zero (invalid) until SetDevicePointers stores the native
 * pointers and registers the persistent publish-parameters callback; ReleaseHandle later deletes
 * the native device. State changes arrive through InternalNetworkStateChangedCallback, which
 * refreshes info and flags from native queries and registers a poll callback whenever the device
 * becomes connected. Native callbacks decode their UTF-8 or JSON payload on the calling thread,
 * then pass the result to user delegates on the thread pool; the delegates are kept reachable in
 * fields or in _managedCallbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;

namespace FENVINIX.HControl;

internal partial class DiscoveredDevice : SafeHandle, IDiscoveredDevice
{
    /// <summary>
    /// Supplies the logger factory, the native logger callback passed to every interop call, and
    /// the driver whose handle appears in debug messages.
    /// </summary>
    private readonly LocalDevice _host;
    private readonly ILogger? _logger;

    /// <summary>
    /// Second native pointer, stored with handle by SetDevicePointers; zero means no native device
    /// is attached. Both SetDevicePointers and ReleaseHandle test this field rather than handle.
    /// </summary>
    internal nint _ptrNativeDeviceActual;

    /// <summary>
    /// The device's discovery data; InternalNetworkStateChangedCallback passes it to
    /// DiscoveryInfoJson.FromJson on every non-Lost change, and its Id, Name, Ip and Port appear in
    /// log and exception messages.
    /// </summary>
    private DiscoveryInfo _discoveryInfo = new();

    /// <summary>
    /// Held in a field so the delegate given to native code in SetDevicePointers stays reachable as
    /// long as this object lives, since a delegate reclaimed by the garbage collector must not be
    /// called from native code.
    /// </summary>
    private readonly Interop.StringInDelegate _callbackPublishParameters;

    /// <summary>
    /// Keeps the other native callback delegates reachable, keyed by a fresh GUID string. Parameter
    /// and command callbacks remove their own entry when first invoked, so they are one-shot; poll
    /// callbacks are never removed, so one entry is added per registration.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _managedCallbacks =
        new ConcurrentDictionary<string, object>();

    /// <summary>
    /// Passing 0 as the invalid handle value leaves the new object invalid until SetDevicePointers
    /// runs, so Connect, Disconnect and the subscribe methods return early; ownsHandle true lets
    /// SafeHandle call ReleaseHandle.
    /// </summary>
    unsafe public DiscoveredDevice(LocalDevice host)
        : base(0, true)
    {
        _host = host;

        // Stays null when the host has no logger factory; every message goes through
        // _logger.Debug()?.Invoke, so the interpolated text is only built when Debug() returns a
        // delegate.
        _logger = _host._loggerFactory?.CreateLogger<DiscoveredDevice>();

        _ptrNativeDeviceActual = 0;

        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}}");

        // The method group conversion creates one delegate instance here, reused for the life of
        // the object.
        _callbackPublishParameters = PublishParametersReceived;
    }

    /// <summary>
    /// Zero is the only invalid value, matching the base constructor argument; SafeHandle only
    /// calls ReleaseHandle while this returns false.
    /// </summary>
    public override bool IsInvalid
    {
        get
        {
            _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port}");

            return handle == 0;
        }
    }

    protected override bool ReleaseHandle()
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port}");

        // With no native device attached there is nothing to delete, and the release counts as
        // successful.
        if (_ptrNativeDeviceActual != 0)
        {
            // A failed delete is reported by returning false; an exception here would escape on
            // the finalizer thread.
            var code = Interop.utils_delete_device(handle, _host._loggerNativeCallback);
            if (code != 0)
            {
                // Both pointers stay set, so the object still reflects the undeleted native
                // device.
                return false;
            }

            // Both pointers are cleared only after a successful delete, after which IsInvalid is
            // true and later calls return early.
            SetHandle(0);
            _ptrNativeDeviceActual = 0;
        }

        return true;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// Local time, from DateTime.Now, of the latest network state change, set whether or not the
    /// new state is Lost.
    /// </summary>
    public DateTime DiscoveryInfoTime { get; private set; }

    /// <summary>
    /// Mask returned by DiscoveryInfoJson.FromJson on the last non-Lost change; a Lost change
    /// leaves it as it was.
    /// </summary>
    public DiscoveryInfoMask DiscoveryInfoMask { get; private set; }

    public DiscoveryInfo DiscoveryInfo => _discoveryInfo;

    public DeviceDefinitions.NetworkState NetworkState { get; private set; }

    /// <summary>
    /// The old state as reported by native code, which can differ from the NetworkState held before
    /// the change; the debug log shows that as mismatch.
    /// </summary>
    public DeviceDefinitions.NetworkState PreviousNetworkState { get; private set; }

    /// <summary>
    /// Invoked synchronously, on the thread delivering the change, at the end of
    /// InternalNetworkStateChangedCallback with the new state and the native old state.
    /// </summary>
    public Action<DeviceDefinitions.NetworkState, DeviceDefinitions.NetworkState>? NetworkStateChangedCallback { get; set; }

    /// <summary>
    /// Attaches the native device at most once: if a nonzero deviceActual is already stored it
    /// returns false and changes nothing. Otherwise device becomes the SafeHandle value and the
    /// persistent publish-parameters delegate is registered with native code.
    /// </summary>
    internal bool SetDevicePointers(nint device, nint deviceActual)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} device = {device:x} deviceActual = {deviceActual:x} state = {NetworkState}");

        if (_ptrNativeDeviceActual != 0)
        {
            return false;
        }

        SetHandle(device);

        _ptrNativeDeviceActual = deviceActual;

        // Registration needs the handle, so it follows SetHandle; on a nonzero code the exception
        // is thrown with both pointers already stored, so a retry returns false.
        var code = Interop.discovered_device_publish_parameters_callback(handle, _callbackPublishParameters, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }

        return true;
    }

    /// <summary>
    /// Applies a state change reported by native code. PreviousIsConnected is captured before the
    /// flags change, then the flags are rebuilt, and only afterwards are the connect transition and
    /// NetworkStateChangedCallback handled, so both see the new flags.
    /// </summary>
    internal void InternalNetworkStateChangedCallback(JsonElement infoJson, DeviceDefinitions.NetworkState newState, DeviceDefinitions.NetworkState oldState)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} newState = {newState} oldState = {oldState} current = {NetworkState} mismatch = {oldState != NetworkState}");

        DiscoveryInfoTime = DateTime.Now;

        NetworkState = newState;
        PreviousNetworkState = oldState;

        PreviousIsConnected = IsConnected;

        // Lost means the native side has lost the device. The flags are cleared directly and
        // the native queries are skipped.
        if (NetworkState == DeviceDefinitions.NetworkState.Lost)
        {
            _logger.Debug()?.Invoke($"reset callbacks lost >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} count = {_managedCallbacks.Count}");

            IsStaticRoute = false;
            IsConnected = false;
            IsDirectlyConnected = false;
            IsProxyConnected = false;
            IsRedundantlyConnected = false;
            IsFullyConnected = false;
        }
        else
        {
            // infoJson is only read for non-Lost changes; a Lost payload is never parsed.
            DiscoveryInfoMask = DiscoveryInfoJson.FromJson(infoJson, _discoveryInfo);

            // Reads each flag from native code in turn. On an invalid handle it returns at once
            // and the flags keep their earlier values. A nonzero code throws from the failing
            // query, leaving that flag and the later ones unchanged, with NetworkState already
            // updated and NetworkStateChangedCallback not invoked.
            void UpdateConnectivityAttributes()
            {
                if (IsInvalid)
                {
                    return;
                }

                int code;

                bool isStaticRoute;
                code = Interop.discovered_device_is_static_route(handle, out isStaticRoute, _host._loggerNativeCallback);
                if (code != 0)
                {
                    throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
                }
                IsStaticRoute = isStaticRoute;

                bool isConnected;
                code = Interop.discovered_device_is_connected(handle, out isConnected, _host._loggerNativeCallback);
                if (code != 0)
                {
                    throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
                }
                IsConnected = isConnected;

                bool isDirectlyConnected;
                code = Interop.discovered_device_is_directly_connected(handle, out isDirectlyConnected, _host._loggerNativeCallback);
                if (code != 0)
                {
                    throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
                }
                IsDirectlyConnected = isDirectlyConnected;

                bool isProxyConnected;
                code = Interop.discovered_device_is_proxy_connected(handle, out isProxyConnected, _host._loggerNativeCallback);
                if (code != 0)
                {
                    throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
                }
                IsProxyConnected = isProxyConnected;

                bool isRedundantlyConnected;
                code = Interop.discovered_device_is_redundantly_connected(handle, out isRedundantlyConnected, _host._loggerNativeCallback);
                if (code != 0)
                {
                    throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
                }
                IsRedundantlyConnected = isRedundantlyConnected;

                bool isFullyConnected;
                code = Interop.discovered_device_is_fully_connected(handle, out isFullyConnected, _host._loggerNativeCallback);
                if (code != 0)
                {
                    throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
                }
                IsFullyConnected = isFullyConnected;
            }

            UpdateConnectivityAttributes();
        }

        // Example: previous IsConnected false and native is_connected now true, so a poll callback
        // is registered. A Lost change resets IsConnected to false, so the next change reporting
        // connected registers another; true followed by true registers nothing.
        if (!PreviousIsConnected && IsConnected)
        {
            _logger.Debug()?.Invoke($"reset callbacks connected >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} count = {_managedCallbacks.Count}");

            RegisterPollCallback();
        }

        // Passes oldState from native code, not the NetworkState held before this call.
        NetworkStateChangedCallback?.Invoke(NetworkState, oldState);
    }

    public bool IsStaticRoute { get; private set; }

    public bool IsConnected { get; private set; }

    /// <summary>
    /// IsConnected as it was just before the latest state change, used to detect the transition to
    /// connected.
    /// </summary>
    public bool PreviousIsConnected { get; private set; }

    public bool IsDirectlyConnected { get; private set; }

    public bool IsProxyConnected { get; private set; }

    public bool IsRedundantlyConnected { get; private set; }

    public bool IsFullyConnected { get; private set; }

    /// <summary>
    /// Asks native code to connect; does nothing while the handle is zero and throws on a nonzero
    /// code. This method changes no connectivity flag itself.
    /// </summary>
    public void Connect()
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port}");

        if (IsInvalid)
        {
            return;
        }

        var code = Interop.discovered_device_connect(handle, _host._loggerNativeCallback);

        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// Mirror of Connect: a no-op on a zero handle, an exception on a nonzero code, and no flag
    /// change here.
    /// </summary>
    public void Disconnect()
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port}");

        if (IsInvalid)
        {
            return;
        }

        var code = Interop.discovered_device_disconnect(handle, _host._loggerNativeCallback);

        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// Serializes parameters with ParameterInfoJson into a JSON array string and hands it to the
    /// string overload of SubscribeParameters. The sequence is enumerated for the count when debug
    /// logging is active and again for serialization, so it must be re-enumerable. On a zero handle
    /// nothing is sent and callback is never called.
    /// </summary>
    public void SubscribeParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} parameters = {parameters.Count()}");

        if (IsInvalid)
        {
            return;
        }

        var json = ParameterInfoJson.ToJsonArray(parameters).ToJsonString();

        SubscribeParameters(json, callback);
    }

    /// <summary>
    /// Same path as SubscribeParameters, ending in the string overload of UnsubscribeParameters.
    /// </summary>
    public void UnsubscribeParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} parameters = {parameters.Count()}");

        if (IsInvalid)
        {
            return;
        }

        var json = ParameterInfoJson.ToJsonArray(parameters).ToJsonString();

        UnsubscribeParameters(json, callback);
    }

    /// <summary>
    /// Receives every publication delivered through PublishParametersReceived; it is read on the
    /// thread pool, so it can be set or cleared at any time.
    /// </summary>
    public Action<ParameterInfo[]>? PublishParametersCallback { get; set; }

    /// <summary>
    /// Builds a one-shot native delegate that turns a JSON array payload into ParameterInfo values
    /// for callback. It stores the delegate in _managedCallbacks under a new GUID and returns it
    /// for the caller to pass to native code.
    /// </summary>
    unsafe
    private Interop.StringInDelegate RegisterParametersCallback(Action<ParameterInfo[]> callback)
    {
        var callbackId = Guid.NewGuid().ToString();

        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} callbackId = {callbackId} count = {_managedCallbacks.Count}");

        Interop.StringInDelegate nativeCallback = (byte* containerJson, nuint containerJsonLength) =>
        {
            try
            {
                // The entry is removed first, on every call, even when the payload is then
                // ignored; a second invocation finds nothing and logs removed = false.
                var removed = _managedCallbacks.TryRemove(callbackId, out var _);

                _logger.Debug()?.Invoke($"callback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} callbackId = {callbackId} count = {_managedCallbacks.Count} removed = {removed} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}");

                // A null or zero-length payload ends the call without invoking callback.
                if (containerJson == null || containerJsonLength == 0)
                {
                    return;
                }

                // The nuint length is cast to int to build a span over the native buffer.
                var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength));

                // Anything but a JSON array, such as an object or null, is dropped without calling
                // callback.
                if (json.ValueKind != JsonValueKind.Array)
                {
                    return;
                }

                var parameters = ParameterInfoJson.FromJsonArray(json).ToArray();

                _logger.Debug()?.Invoke($"callback parameters >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} parameters = {parameters.Length}");

                // Parsing happens on the native calling thread, but callback runs on the thread
                // pool so native code is not held up by it; an exception from callback stays in
                // the task and is not caught below.
                Task.Run(() => {
                    callback(parameters);
                });
            }
            catch (Exception ex)
            {
                // Parse and conversion failures are logged and swallowed, so no exception returns
                // into native code.
                _logger.Error()?.Invoke($"exception = {ex.Message}");
            }
        };

        _managedCallbacks[callbackId] = nativeCallback;

        return nativeCallback;
    }

    /// <summary>
    /// Gets each poll as a UTF-8 decoded string plus its values JSON; the property is read when the
    /// thread-pool task runs, not at registration.
    /// </summary>
    public Action<string, JsonElement>? PollCallback { get; set; }

    /// <summary>
    /// Registers a persistent poll delegate with native code. Unlike the other register methods it
    /// installs the delegate itself and never removes it from _managedCallbacks, so each call adds
    /// one entry.
    /// </summary>
    unsafe
    private void RegisterPollCallback()
    {
        var callbackId = Guid.NewGuid().ToString();

        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} callbackId = {callbackId} count = {_managedCallbacks.Count}");

        // The GUID is created and logged before this check, so an invalid handle still yields a
        // log line but no entry.
        if (IsInvalid)
        {
            return;
        }

        Interop.StringInStringInDelegate callback = (byte* pollData, nuint pollLength, byte* valuesData, nuint valuesLength) =>
        {
            try
            {
                _logger.Debug()?.Invoke($"callback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} callbackId = {callbackId} count = {_managedCallbacks.Count} pollData = {pollData != null} pollLength = {pollLength} valuesData = {valuesData != null} valuesLength = {valuesLength}");

                // All four pointers and lengths must be non-null and nonzero; a poll with an empty
                // values buffer is dropped.
                if (pollData == null || pollLength == 0 || valuesData == null || valuesLength == 0)
                {
                    return;
                }

                var poll = Encoding.UTF8.GetString(pollData, (int)pollLength);

                var values = JsonElement.Parse(new ReadOnlySpan<byte>(valuesData, (int)valuesLength));

                _logger.Debug()?.Invoke($"callback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} callbackId = {callbackId} poll = {poll} values = {values.GetArrayLength()} : {values}");

                Task.Run(() =>
                {
                    PollCallback?.Invoke(poll, values);
                });
            }
            catch (Exception ex)
            {
                _logger.Error()?.Invoke($"exception = {ex.Message}");
            }
        };

        // Stored before the native call so the delegate is reachable as soon as native code holds
        // it; if registration fails the entry stays and the exception is thrown.
        _managedCallbacks[callbackId] = callback;

        var code = Interop.discovered_device_poll_callback(handle, callback, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// One-shot like RegisterParametersCallback, but the payload is read as a single CommandInfo
    /// through CommandInfoJson.FromJson without checking its JSON kind.
    /// </summary>
    unsafe
    private Interop.StringInDelegate RegisterExecuteCommandCallback(Action<CommandInfo> callback)
    {
        var callbackId = Guid.NewGuid().ToString();

        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} callbackId = {callbackId} count = {_managedCallbacks.Count}");

        Interop.StringInDelegate nativeCallback = (byte* containerJson, nuint containerJsonLength) =>
        {
            try
            {
                var removed = _managedCallbacks.TryRemove(callbackId, out var _);

                _logger.Debug()?.Invoke($"callback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} callbackId = {callbackId} count = {_managedCallbacks.Count} removed = {removed} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}");

                if (containerJson == null || containerJsonLength == 0)
                {
                    return;
                }

                var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength));

                var command = CommandInfoJson.FromJson(json);

                Task.Run(() => {
                    callback(command);
                });
            }
            catch (Exception ex)
            {
                _logger.Error()?.Invoke($"exception = {ex.Message}");
            }
        };

        _managedCallbacks[callbackId] = nativeCallback;

        return nativeCallback;
    }

    /// <summary>
    /// One-shot delegate that decodes the payload as UTF-8 text and passes it to callback unparsed,
    /// on the thread pool.
    /// </summary>
    unsafe
    private Interop.StringInDelegate RegisterExecuteRawCommandCallback(Action<string> callback)
    {
        var callbackId = Guid.NewGuid().ToString();

        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} callbackId = {callbackId} count = {_managedCallbacks.Count}");

        Interop.StringInDelegate nativeCallback = (byte* data, nuint dataLength) =>
        {
            try
            {
                var removed = _managedCallbacks.TryRemove(callbackId, out var _);

                _logger.Debug()?.Invoke($"callback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} callbackId = {callbackId} count = {_managedCallbacks.Count} removed = {removed} containerJson = {data != null} containerJsonLength = {dataLength}");

                if (data == null || dataLength == 0)
                {
                    return;
                }

                var response = Encoding.UTF8.GetString(data, (int)dataLength);

                Task.Run(() => {
                    callback(response);
                });
            }
            catch (Exception ex)
            {
                _logger.Error()?.Invoke($"exception = {ex.Message}");
            }
        };

        _managedCallbacks[callbackId] = nativeCallback;

        return nativeCallback;
    }

    public void SendFile(string local, string remote, uint blockSize, Action<bool /* code */, string /* error */> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} local = {local} remote = {remote} blockSize = {blockSize}");
    }

    public void CancelSendFile()
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name}");
    }

    public void ReceiveFile(string local, string remote, uint blockSize, Action<bool /* code */, string /* error */> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} local = {local} remote = {remote} blockSize = {blockSize}");
    }

    /// <summary>
    /// Persistent target of _callbackPublishParameters, called by native code for each parameter
    /// publication; it never touches _managedCallbacks.
    /// </summary>
    unsafe
    private void PublishParametersReceived(byte* containerJson, nuint containerJsonLength)
    {
        try
        {
            _logger.Debug()?.Invoke($"publish parameters >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}");

            if (containerJson == null || containerJsonLength == 0)
            {
                return;
            }

            var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength));

            if (json.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // No task is queued when no callback is set; the check repeats with ?. inside the task
            // because the property can be cleared in between.
            if (PublishParametersCallback != null)
            {
                Task.Run(() => {
                    // Conversion to ParameterInfo values runs inside the task, so its exceptions
                    // are not caught by the handler below.
                    PublishParametersCallback?.Invoke(ParameterInfoJson.FromJsonArray(json).ToArray());
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Error()?.Invoke($"publish parameters >> exception = {ex.Message}");
        }
    }

    /// <summary>
    /// Extracts path strings from a JSON array whose handling is chosen by its first element:
    /// objects yield their optional path property, anything else is read with GetString. For
    /// example ["a","b"] gives ["a","b"], ["a",null] gives ["a",""], and a non-array or [] gives an
    /// empty array. Null results become empty strings; a number inside a string array makes
    /// GetString throw.
    /// </summary>
    internal static string[] InternalPathsFromJson(JsonElement json)
    {
        return json.ValueKind != JsonValueKind.Array || json.GetArrayLength() == 0
            ? Array.Empty<string>()
            : json[0].ValueKind == JsonValueKind.Object
              ? json.EnumerateArray().Select(elem => elem.GetOptionalPropertyString("path") ?? string.Empty).ToArray()
              : json.EnumerateArray().Select(elem => elem.GetString() ?? string.Empty).ToArray();
    }
}
