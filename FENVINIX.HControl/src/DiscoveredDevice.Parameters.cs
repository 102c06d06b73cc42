/*
 * Sends parameter reads, writes and subscriptions, poll setup and teardown, poll triggers and
 * commands for one device to native code, and hands the replies back to the caller. Every method
 * first logs, then returns without doing anything when the handle is invalid, so the caller's
 * callback is never invoked in that case. Each request goes out as JSON or plain strings, together
 * with the handle, a reply delegate and the host's logger delegate. A nonzero return code becomes
 * an exception naming the device and the code. The two poll subscription methods build their reply
 * delegates here; the parameter and command methods get theirs from the Register helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;

namespace FENVINIX.HControl;

/// <summary>
/// The parameter, poll and command half of DiscoveredDevice. Each request is one native call whose
/// reply arrives through a one-shot callback kept in _managedCallbacks until native code answers.
/// </summary>
internal partial class DiscoveredDevice
{
    public void GetParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} parameters = {parameters.Count()}");

        // With an invalid handle nothing reaches native code and callback is never called, so a
        // caller waiting on it gets no reply at all.
        if (IsInvalid)
        {
            return;
        }

        // The whole batch goes as one JSON array built by ParameterInfoJson, so one native call
        // carries every parameter; for example, two ParameterInfo items give a two-element array.
        var json = ParameterInfoJson.ToJsonArray(parameters).ToJsonString();

        // RegisterParametersCallback supplies the delegate the reply comes back through, and the
        // host's logger delegate is passed with every call.
        var code = Interop.discovered_device_get_parameters(handle, json, RegisterParametersCallback(callback), _host._loggerNativeCallback);
        // Zero is success; any other code is thrown as a plain Exception carrying the device Id,
        // Name, handle and code.
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// The reply lists each parameter with the value the device holds after the write, or with the
    /// error that refused it.
    /// </summary>
    public void SetParameters(IEnumerable<ParameterInfo> parameters, Action<ParameterInfo[]> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} parameters = {parameters.Count()}");

        if (IsInvalid)
        {
            return;
        }

        // Same array form as GetParameters.
        var json = ParameterInfoJson.ToJsonArray(parameters).ToJsonString();

        var code = Interop.discovered_device_set_parameters(handle, json, RegisterParametersCallback(callback), _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// The container is a JSON array of {_path,_format}. The reply carries the current values; later
    /// changes arrive through PublishParametersCallback.
    /// </summary>
    public void SubscribeParameters(string containerJson, Action<ParameterInfo[]> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} containerJson = {containerJson}");

        if (IsInvalid)
        {
            return;
        }

        // containerJson is passed through untouched, so its shape is the caller's to get right;
        // nothing here checks it.
        var code = Interop.discovered_device_subscribe_parameters(handle, containerJson, RegisterParametersCallback(callback), _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    public void UnsubscribeParameters(string containerJson, Action<ParameterInfo[]> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} containerJson = {containerJson}");

        if (IsInvalid)
        {
            return;
        }

        // Unsubscribing still registers a parameters callback, so its reply takes the same
        // ParameterInfo[] form as a subscribe.
        var code = Interop.discovered_device_unsubscribe_parameters(handle, containerJson, RegisterParametersCallback(callback), _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// The paths go as a JSON array of strings. The one-shot reply is (error, accepted paths): an
    /// empty error is success, and the accepted paths give the order of the values in each poll.
    /// </summary>
    unsafe
    public void SubscribePoll(string poll, string format, IEnumerable<string> parameters, Action<string, bool, string, string[]> callback)
    {
        // A fresh Guid per request keys this reply in _managedCallbacks, so several outstanding
        // poll requests never overwrite each other's delegate.
        var callbackId = Guid.NewGuid().ToString();

        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} poll = {poll} format = {format} callbackId = {callbackId} count = {_managedCallbacks.Count}");

        if (IsInvalid)
        {
            return;
        }

        // Native code calls this delegate with the outcome as two UTF-8 buffers, each given as a
        // pointer and a length.
        Interop.StringInStringInDelegate nativeCallback = (byte* errorData, nuint errorLength, byte* pathsData, nuint pathsLength) =>
        {
            // The try/catch keeps a parse or logging exception from escaping into the native
            // caller; such a failure is only logged, and the user callback is then never invoked.
            try
            {
                // Removing the entry first ends the one-shot registration; removed is false only
                // if the entry was already gone, and the log line records that.
                var removed = _managedCallbacks.TryRemove(callbackId, out var _);

                _logger.Debug()?.Invoke($"callback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} callbackId = {callbackId} count = {_managedCallbacks.Count} removed = {removed} errorLength = {errorLength} pathsLength = {pathsLength}");

                // A null error pointer counts as no error: error becomes empty, and an empty
                // string is what signals success below.
                var error = errorData == null ? string.Empty : Encoding.UTF8.GetString(errorData, (int)errorLength);

                // A null or zero-length paths buffer gives an empty array; otherwise the bytes are
                // parsed as JSON and InternalPathsFromJson turns them into the path list, e.g.
                // ["a","b"] gives two paths in that order.
                var paths = pathsData == null || pathsLength == 0 ? Array.Empty<string>() : InternalPathsFromJson(JsonElement.Parse(new ReadOnlySpan<byte>(pathsData, (int)pathsLength)));

                // The caller's callback runs on the thread pool, not on the native thread that
                // invoked this delegate, so slow user code cannot hold up native code; exceptions
                // it throws stay in that task and are not caught here.
                Task.Run(() => {
                    callback(poll, error.Length == 0, error, paths);
                });
            }
            catch (Exception ex)
            {
                _logger.Error()?.Invoke($"exception = {ex.Message}");
            }
        };

        // The delegate is stored before the native call so that the garbage collector cannot
        // reclaim it while native code holds it; storing it first also lets a reply that arrives
        // during the call find its entry and remove it.
        _managedCallbacks[callbackId] = nativeCallback;

        // Each path becomes a JSON string node, so the paths "x/y" and "z" go as the text
        // ["x/y","z"].
        var json = new JsonArray(parameters.Select(elem => (JsonNode)elem).ToArray()).ToJsonString();

        var code = Interop.discovered_device_subscribe_poll(handle, poll, format, json, nativeCallback, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// The one-shot reply is the error text, empty on success.
    /// </summary>
    unsafe
    public void UnsubscribePoll(string poll, Action<bool, string> callback)
    {
        var callbackId = Guid.NewGuid().ToString();

        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} poll = {poll} callbackId = {callbackId} count = {_managedCallbacks.Count}");

        if (IsInvalid)
        {
            return;
        }

        // Same one-shot pattern as SubscribePoll, but the reply holds only the error text.
        Interop.StringInDelegate nativeCallback = (byte* errorData, nuint errorLength) =>
        {
            try
            {
                var removed = _managedCallbacks.TryRemove(callbackId, out var _);

                _logger.Debug()?.Invoke($"callback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} callbackId = {callbackId} count = {_managedCallbacks.Count} removed = {removed} errorLength = {errorLength}");

                var error = errorData == null ? string.Empty : Encoding.UTF8.GetString(errorData, (int)errorLength);

                Task.Run(() => {
                    // Success is again an empty error; an error of length 0 yields (true, "").
                    callback(error.Length == 0, error);
                });
            }
            catch (Exception ex)
            {
                _logger.Error()?.Invoke($"exception = {ex.Message}");
            }
        };

        _managedCallbacks[callbackId] = nativeCallback;

        var code = Interop.discovered_device_unsubscribe_poll(handle, poll, nativeCallback, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    /// <summary>
    /// The values arrive through the poll callback registered on connection, then PollCallback.
    /// </summary>
    public void Poll(string poll)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} poll = {poll}");

        if (IsInvalid)
        {
            return;
        }

        // No reply delegate is registered here, because the call only triggers the poll; unlike
        // the other methods, the thrown message also includes the poll name.
        var code = Interop.discovered_device_poll(handle, poll, _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} poll = {poll} code = {code}");
        }
    }

    public void ExecuteCommand(CommandInfo command, Action<CommandInfo> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} command = {command}");

        if (IsInvalid)
        {
            return;
        }

        // CommandInfoJson turns the command into a single JSON object; the reply goes through
        // RegisterExecuteCommandCallback and comes back as a CommandInfo.
        var json = CommandInfoJson.ToJson(command).ToJsonString();

        var code = Interop.discovered_device_execute_command(handle, json, RegisterExecuteCommandCallback(callback), _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }

    public void ExecuteRawCommand(string command, Action<string> callback)
    {
        _logger.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} handle = {{{handle:x} : {_ptrNativeDeviceActual:x}}} Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} Ip = {_discoveryInfo.Ip}:{_discoveryInfo.Port} command = {command}");

        if (IsInvalid)
        {
            return;
        }

        // The raw command string goes to native code as is, with no JSON wrapping, and the reply
        // is handed back as a plain string.
        var code = Interop.discovered_device_execute_raw_command(handle, command, RegisterExecuteRawCommandCallback(callback), _host._loggerNativeCallback);
        if (code != 0)
        {
            throw new System.Exception($"HControl interoperability error : Id = {_discoveryInfo.Id} Name = {_discoveryInfo.Name} handle = {handle:x} code = {code}");
        }
    }
}
