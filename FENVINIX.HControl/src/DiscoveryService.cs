/*
 * Bridges a native discovery service to managed code by registering managed callbacks with the
 * host's native driver and turning the JSON bytes that native code passes back into typed info
 * objects for user-supplied handlers. Network-state changes arrive through one native callback,
 * which updates a dictionary of discovered devices keyed by native pointer and queues the
 * remaining per-device work on an unbounded channel. A single background task drains that channel
 * in order, so device updates and user notifications run off the native thread. Initialize must
 * run before any events are expected, and Uninitialize removes the native registrations and then
 * waits for the queue to drain. Settings and commands pass the driver handle to one native call
 * each and throw when it returns a non-zero code.
 */
namespace FENVINIX.HControl
{
    using global::System.Collections.Concurrent;
    using global::System.Text.Json;
    using global::System.Threading.Channels;
    using global::Microsoft.Extensions.Logging;
    using FENVINIX.Foundation;
    using static FENVINIX.Foundation.DeviceDefinitions;

    /// <summary>
    /// Every native call in this class takes the handle from _host.Driver cast to Driver with a
    /// null-forgiving operator, so a host whose Driver is not a Driver fails with a
    /// NullReferenceException at that call, not with the interop error message.
    /// </summary>
    internal class DiscoveryService : IDiscoveryService
    {
        /// <summary>
        /// The host supplies the driver handle, the logger factory and the native logging callback
        /// that is passed as the last argument of every interop call.
        /// </summary>
        private readonly LocalDevice _host;
        /// <summary>
        /// Null when the host has no logger factory; each log statement uses ?. on the logger and
        /// on the delegate returned by Debug() or Error(), so a null at either point skips that
        /// statement.
        /// </summary>
        private readonly ILogger? _logger;
        /// <summary>
        /// Cached effective UDP interval; it starts at the default and is then overwritten through
        /// ref by the native setter call, so the getter never asks native code.
        /// </summary>
        private uint _intervalUdp = Discovery.IntervalUdpDefault;
        /// <summary>
        /// Cached effective TCP keep-alive interval, kept the same way as the UDP one.
        /// </summary>
        private uint _intervalTcp = Discovery.IntervalTcpDefault;
        /// <summary>
        /// Stays zero until ReplyTimeout is first set; the getter only reads this field.
        /// </summary>
        private uint _replyTimeout;
        /// <summary>
        /// Stays zero until LockStepTimeout is first set; the getter only reads this field.
        /// </summary>
        private uint _lockStepTimeout;

        /// <summary>
        /// Keyed by the native actual-device pointer from the change callback; entries are added on
        /// the thread that runs that callback and removed on the consumer task once a Lost
        /// transition is processed.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, DiscoveredDevice> _discoveredDevices = new();

        /// <summary>
        /// Held in a field so the delegate stays reachable by the garbage collector for as long as
        /// native code may call it; Initialize passes this same instance to the driver.
        /// </summary>
        private Interop.DeviceListChangeDelegate? _networkStateChangedCallback;

        /// <summary>
        /// Queue of deferred state-change work; created in Initialize and completed and cleared in
        /// Uninitialize. Writes go through ?., so events that arrive while it is null are dropped.
        /// </summary>
        private Channel<Action>? _channelStateCallbacks;
        /// <summary>
        /// The only reader of the channel, so queued actions run one at a time and in the order
        /// they were written.
        /// </summary>
        private Task? _taskStateCallbacks;

        /// <summary>
        /// These twelve fields hold the native-facing wrappers built in the constructor; like the
        /// change callback, they are kept in fields so the instances registered with native code
        /// are not collected while registered.
        /// </summary>
        private Interop.StringInBoolOutDelegate? _verificationCodeReplyCallback;
        private Interop.StringInBoolOutDelegate? _verificationCodeRequestCallback;
        private Interop.StringInBoolOutDelegate? _authenticateReplyCallback;
        private Interop.StringInBoolOutDelegate? _authenticateRequestCallback;
        private Interop.StringInBoolOutDelegate? _startTlsReplyCallback;
        private Interop.StringInBoolOutDelegate? _startTlsRequestCallback;
        private Interop.StringInBoolOutDelegate? _rebootReplyCallback;
        private Interop.StringInBoolOutDelegate? _rebootRequestCallback;
        private Interop.StringInBoolOutDelegate? _locateReplyCallback;
        private Interop.StringInBoolOutDelegate? _locateRequestCallback;
        private Interop.StringInBoolOutDelegate? _identifyReplyCallback;
        private Interop.StringInBoolOutDelegate? _identifyRequestCallback;

        /// <summary>
        /// Marked unsafe because the wrappers build spans over raw byte pointers. The constructor
        /// only builds delegates; nothing is registered with native code until Initialize runs.
        /// </summary>
        public unsafe DiscoveryService(LocalDevice host)
        {
            _host = host;
            // A null logger factory on the host leaves _logger null, which silences all logging in
            // this class.
            _logger = _host._loggerFactory?.CreateLogger<DiscoveryService>();
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            // Converting the method group here creates one delegate instance that is reused for
            // registration.
            _networkStateChangedCallback = InternalNetworkStateChangedCallback;
            // Every wrapper follows this pattern. A null pointer or zero length returns false
            // without calling the handler. Otherwise the bytes are parsed as JSON, converted by
            // FromJson, and passed to the handler. The result is true only when a handler is set
            // and returns true, because ?.Invoke yields null for a missing handler and null ==
            // true is false. Any exception from parsing, conversion or the handler is logged and
            // turned into false, so nothing propagates into native code.
            _verificationCodeReplyCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"VerificationCodeReplyCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return VerificationCodeReplyCallback?.Invoke(VerificationCodeInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            // Same pattern; the request direction feeds VerificationCodeRequestCallback, and that
            // handler's bool is the only answer native code receives.
            _verificationCodeRequestCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"VerificationCodeRequestCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return VerificationCodeRequestCallback?.Invoke(VerificationCodeInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            // AuthenticateInfoJson converts the payload for both this reply wrapper and the
            // request wrapper on the next line.
            _authenticateReplyCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"AuthenticateReplyCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return AuthenticateReplyCallback?.Invoke(AuthenticateInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            _authenticateRequestCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"AuthenticateRequestCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return AuthenticateRequestCallback?.Invoke(AuthenticateInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            // StartTlsInfoJson converts both the reply and request payloads; only the handler
            // property differs.
            _startTlsReplyCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"StartTlsReplyCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return StartTlsReplyCallback?.Invoke(StartTlsInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            _startTlsRequestCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"StartTlsRequestCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return StartTlsRequestCallback?.Invoke(StartTlsInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            // RebootInfoJson converts both reboot directions.
            _rebootReplyCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"RebootReplyCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return RebootReplyCallback?.Invoke(RebootInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            _rebootRequestCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"RebootRequestCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return RebootRequestCallback?.Invoke(RebootInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            // LocateIdentifyInfoJson is shared by locate and identify in both directions, so the
            // last four wrappers all produce the same info type.
            _locateReplyCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"LocateReplyCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return LocateReplyCallback?.Invoke(LocateIdentifyInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            _locateRequestCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"LocateRequestCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return LocateRequestCallback?.Invoke(LocateIdentifyInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            // Identify uses the same conversion as locate and differs only in which handler
            // property it calls.
            _identifyReplyCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"IdentifyReplyCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return IdentifyReplyCallback?.Invoke(LocateIdentifyInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
            _identifyRequestCallback = (containerJson, containerJsonLength) => { try { _logger?.Debug()?.Invoke($"IdentifyRequestCallback >> driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} containerJson = {containerJson != null} containerJsonLength = {containerJsonLength}"); if (containerJson == null || containerJsonLength == 0) return false; var json = JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)); return IdentifyRequestCallback?.Invoke(LocateIdentifyInfoJson.FromJson(json)) == true; } catch (Exception ex) { _logger?.Error()?.Invoke($"exception = {ex.Message}"); return false; } };
        }

        /// <summary>
        /// Enumerates the dictionary's values. Entries can be added by the native callback thread
        /// and removed by the consumer task at any time, so a read taken while events arrive may or
        /// may not include a device that is changing state.
        /// </summary>
        public IEnumerable<IDiscoveredDevice> Devices => _discoveredDevices.Values;

        /// <summary>
        /// Invoked on the consumer task, not on the native thread, with the new and old states. For
        /// a Lost transition it runs before the device is removed, so Devices still contains that
        /// device during the call.
        /// </summary>
        public Action<IDiscoveredDevice, NetworkState, NetworkState>? NetworkStateChangedCallback { get; set; }

        /// <summary>
        /// The channel and its consumer are created before any native registration, so an event
        /// that fires right after the change callback is registered already has a queue to write
        /// to. Registration then goes in a fixed order, starting with the change callback and
        /// followed by the twelve handlers. The first non-zero code throws, which leaves the
        /// earlier registrations in place and the later ones unregistered.
        /// </summary>
        internal void Initialize()
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            // Because the channel is unbounded, TryWrite from the native callback does not fail
            // for lack of capacity and does not block the native thread.
            _channelStateCallbacks = Channel.CreateUnbounded<Action>();
            // Task.Run places the drain loop on the thread pool. The task completes only after the
            // writer is completed and every queued item has been read.
            _taskStateCallbacks = Task.Run(async () =>
            {
                // ReadAllAsync waits while the channel is empty and ends once it is both completed
                // and empty. ConfigureAwait(false) keeps the continuations off any captured
                // context.
                await foreach (var item in _channelStateCallbacks.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    // An exception thrown here would end the loop and fault the task. The only
                    // actions queued in this class call InternalNetworkStateChangedCallbackIn,
                    // which catches its own exceptions, so one failing item does not stop later
                    // ones.
                    item.Invoke();
                }
            });
            // Passes the field instances, not fresh lambdas, so the delegates held by native code
            // are the ones this object keeps alive.
            var result = Interop.discovery_service_set_change_callback((_host.Driver as Driver)!.DangerousGetHandle(), _networkStateChangedCallback!, _host._loggerNativeCallback);
            // A non-zero return code is a native failure; the message carries the driver handle in
            // hex and the code.
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            // From here on, each handler registration is followed by the same non-zero check, so a
            // failure stops all remaining registrations.
            result = Interop.discovery_service_set_verification_code_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), _verificationCodeReplyCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_set_verification_code_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), _verificationCodeRequestCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_set_authenticate_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), _authenticateReplyCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_set_authenticate_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), _authenticateRequestCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_set_start_tls_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), _startTlsReplyCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_set_start_tls_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), _startTlsRequestCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            // The reboot, locate and identify entry points have no "set" in their names but take
            // the same arguments; Uninitialize calls them with null to unregister.
            result = Interop.discovery_service_reboot_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), _rebootReplyCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_reboot_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), _rebootRequestCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_locate_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), _locateReplyCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_locate_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), _locateRequestCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_identify_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), _identifyReplyCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            result = Interop.discovery_service_identify_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), _identifyRequestCallback!, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
        }

        /// <summary>
        /// Reverses Initialize. The change callback is removed first, so no new state events reach
        /// the queue. Each managed handler property is cleared before its native registration is
        /// set to null. Only after all native steps succeed is the writer completed and the
        /// consumer awaited, so work queued earlier still runs. A non-zero code throws partway
        /// through and leaves the channel open and the consumer running.
        /// </summary>
        internal void Uninitialize()
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            // The change callback is removed with a dedicated call, whereas the handler
            // registrations are cleared by passing null.
            var result = Interop.discovery_service_remove_change_callback((_host.Driver as Driver)!.DangerousGetHandle(), _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            // With the property cleared first, a wrapper that native code invokes before its
            // registration is removed finds no handler and returns false.
            VerificationCodeReplyCallback = null;
            result = Interop.discovery_service_set_verification_code_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            VerificationCodeRequestCallback = null;
            result = Interop.discovery_service_set_verification_code_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            AuthenticateReplyCallback = null;
            result = Interop.discovery_service_set_authenticate_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            AuthenticateRequestCallback = null;
            result = Interop.discovery_service_set_authenticate_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            StartTlsReplyCallback = null;
            result = Interop.discovery_service_set_start_tls_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            StartTlsRequestCallback = null;
            result = Interop.discovery_service_set_start_tls_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            RebootReplyCallback = null;
            result = Interop.discovery_service_reboot_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            RebootRequestCallback = null;
            result = Interop.discovery_service_reboot_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            LocateReplyCallback = null;
            result = Interop.discovery_service_locate_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            LocateRequestCallback = null;
            result = Interop.discovery_service_locate_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            IdentifyReplyCallback = null;
            result = Interop.discovery_service_identify_reply_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            IdentifyRequestCallback = null;
            result = Interop.discovery_service_identify_request_callback((_host.Driver as Driver)!.DangerousGetHandle(), null, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            // Completing the writer lets the drain loop end once it has emptied the queue.
            _channelStateCallbacks?.Writer.Complete(null);
            // Blocks the calling thread until every queued state change has finished, including
            // any user NetworkStateChangedCallback calls those items make.
            _taskStateCallbacks?.Wait();
            // After this, writes through ?. in the native callback do nothing, and Initialize can
            // build a fresh channel and task.
            _channelStateCallbacks = null;
            _taskStateCallbacks = null;
        }

        /// <summary>
        /// Called by native code for each state change. Only bookkeeping happens on this thread,
        /// and the device update and user notification are queued. Example: an event with a
        /// non-empty _id, non-zero pointers and a non-Lost state either creates a wrapper keyed by
        /// deviceActual or reuses the existing one, then queues the transition as received. An
        /// event with state Lost, or with either pointer zero, looks the device up by id and queues
        /// a Lost transition only when that device is found.
        /// </summary>
        private unsafe void InternalNetworkStateChangedCallback(nint device, nint deviceActual, byte* infoJson, nuint infoJsonLength, byte stateNew, byte stateOld)
        {
            try
            {
                // The raw bytes are cast to the enum without a range check; the log prints both
                // the number and the enum value so unexpected codes can be seen.
                var newState = (NetworkState)stateNew;
                var oldState = (NetworkState)stateOld;
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device:x} : {deviceActual:x}}} count = {_discoveredDevices.Count} stateNew = {stateNew}-{newState} stateOld = {stateOld}-{oldState}");
                // Any parse failure, including one caused by a null pointer or a bad length, is
                // caught below and only logged.
                var jsonInfo = JsonElement.Parse(new ReadOnlySpan<byte>(infoJson, (int)infoJsonLength));
                // An event whose _id is missing, empty or whitespace is only logged; nothing is
                // added, removed or queued for it.
                if (string.IsNullOrWhiteSpace(jsonInfo.GetOptionalPropertyString("_id")))
                {
                    _logger?.Debug()?.Invoke($"empty id : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device:x} : {deviceActual:x}}} count = {_discoveredDevices.Count} stateNew = {stateNew}-{newState} stateOld = {stateOld}-{oldState} jsonInfo = {jsonInfo.ToSingleLine()}");
                }
                else if (newState == NetworkState.Lost || device == IntPtr.Zero || deviceActual == IntPtr.Zero)
                {
                    // A zero pointer is handled like Lost because the other branch needs
                    // deviceActual as the dictionary key and device as the source for allocation.
                    _logger?.Debug()?.Invoke($"lost : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device:x} : {deviceActual:x}}} count = {_discoveredDevices.Count} stateNew = {stateNew}-{newState} stateOld = {stateOld}-{oldState} jsonInfo = {jsonInfo.ToSingleLine()}");
                    // The lookup goes by id rather than by pointer, since the pointers may be zero
                    // in this branch.
                    var deviceToProcess = FindById(jsonInfo);
                    if (deviceToProcess is not null)
                    {
                        _logger?.Debug()?.Invoke($"lost and found : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{deviceToProcess.DangerousGetHandle():x} : {deviceToProcess._ptrNativeDeviceActual:x}}} count = {_discoveredDevices.Count} id = {deviceToProcess.DiscoveryInfo.Id} name = {deviceToProcess.DiscoveryInfo.Name} ip = {deviceToProcess.DiscoveryInfo.Ip}:{deviceToProcess.DiscoveryInfo.Port} stateNew = {stateNew}-{newState} stateOld = {stateOld}-{oldState}");
                        // The queued state is always NetworkState.Lost, whatever stateNew was, so
                        // a zero-pointer event also leads to the device's removal on the consumer
                        // task. The lambda captures deviceToProcess and jsonInfo for later use.
                        _channelStateCallbacks?.Writer.TryWrite(() => InternalNetworkStateChangedCallbackIn(deviceToProcess, jsonInfo, NetworkState.Lost, oldState));
                    }
                    else
                    {
                        // A Lost event for an id that is not in the dictionary is dropped after
                        // logging.
                        _logger?.Debug()?.Invoke($"lost and not found : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} count = {_discoveredDevices.Count} stateNew = {stateNew}-{newState} stateOld = {stateOld}-{oldState} jsonInfo = {jsonInfo.ToSingleLine()}");
                    }
                }
                else
                {
                    // Under concurrent calls for the same key, ConcurrentDictionary may run the
                    // factory more than once, but only one wrapper is stored and returned to every
                    // caller.
                    var deviceToProcess = _discoveredDevices.GetOrAdd(deviceActual, key => new DiscoveredDevice(_host));
                    // An invalid handle means the wrapper has no native device of its own yet; one
                    // is allocated from the device pointer. A valid handle means the cached
                    // wrapper is reused as is.
                    if (deviceToProcess.IsInvalid)
                    {
                        // If allocation fails, the throw is caught below and the entry stays in
                        // the dictionary with an invalid handle, so the next event for the same
                        // deviceActual tries allocation again.
                        var result = Interop.utils_alloc_device(device, out var newDevice, _host._loggerNativeCallback);
                        if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                        // Records both the newly allocated device and the original actual-device
                        // pointer; the recorded actual pointer is what removal uses later.
                        deviceToProcess.SetDevicePointers(newDevice, deviceActual);
                        _logger?.Debug()?.Invoke($"new : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{deviceToProcess.DangerousGetHandle():x} : {deviceToProcess._ptrNativeDeviceActual:x}}} count = {_discoveredDevices.Count} id = {deviceToProcess.DiscoveryInfo.Id} name = {deviceToProcess.DiscoveryInfo.Name} ip = {deviceToProcess.DiscoveryInfo.Ip}:{deviceToProcess.DiscoveryInfo.Port} stateNew = {stateNew}-{newState} stateOld = {stateOld}-{oldState}");
                    }
                    else
                    {
                        _logger?.Debug()?.Invoke($"cached : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{deviceToProcess.DangerousGetHandle():x} : {deviceToProcess._ptrNativeDeviceActual:x}}} count = {_discoveredDevices.Count} id = {deviceToProcess.DiscoveryInfo.Id} name = {deviceToProcess.DiscoveryInfo.Name} ip = {deviceToProcess.DiscoveryInfo.Ip}:{deviceToProcess.DiscoveryInfo.Port} stateNew = {stateNew}-{newState} stateOld = {stateOld}-{oldState}");
                    }
                    // Queues the transition with the state exactly as received.
                    _channelStateCallbacks?.Writer.TryWrite(() => InternalNetworkStateChangedCallbackIn(deviceToProcess, jsonInfo, newState, oldState));
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps exceptions from crossing back into native code; the event is
                // lost apart from this log entry.
                _logger?.Error()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device:x} : {deviceActual:x}}} count = {_discoveredDevices.Count} stateNew = {stateNew} stateOld = {stateOld} exception = {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on the consumer task, one item at a time. The steps go in order: the wrapper is
        /// updated from the JSON, the user callback is invoked, and only then is the device removed
        /// on Lost. Any exception is logged. If the user callback throws during a Lost transition,
        /// the removal is skipped and the device stays in the dictionary.
        /// </summary>
        private void InternalNetworkStateChangedCallbackIn(DiscoveredDevice device, JsonElement infoJson, NetworkState stateNew, NetworkState stateOld)
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device.DangerousGetHandle():x} : {device._ptrNativeDeviceActual:x}}} count = {_discoveredDevices.Count} id = {device.DiscoveryInfo.Id} name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port} stateNew = {stateNew} stateOld = {stateOld}");
            try
            {
                // The wrapper applies the JSON and states to itself before anyone is notified, so
                // the user callback sees the updated DiscoveryInfo.
                device.InternalNetworkStateChangedCallback(infoJson, stateNew, stateOld);
                _logger?.Debug()?.Invoke($"updated : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device.DangerousGetHandle():x} : {device._ptrNativeDeviceActual:x}}} count = {_discoveredDevices.Count} id = {device.DiscoveryInfo.Id} name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port} stateNew = {stateNew} stateOld = {stateOld}");
                NetworkStateChangedCallback?.Invoke(device, stateNew, stateOld);
                if (stateNew == NetworkState.Lost)
                {
                    // Removal uses the pointer recorded on the wrapper, not the event's pointer,
                    // which may have been zero.
                    _discoveredDevices.TryRemove(device._ptrNativeDeviceActual, out _);
                    _logger?.Debug()?.Invoke($"removed : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device.DangerousGetHandle():x} : {device._ptrNativeDeviceActual:x}}} count = {_discoveredDevices.Count} id = {device.DiscoveryInfo.Id} name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port} stateNew = {stateNew} stateOld = {stateOld}");
                }
            }
            catch (Exception ex)
            {
                _logger?.Error()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {{{device.DangerousGetHandle():x} : {device._ptrNativeDeviceActual:x}}} count = {_discoveredDevices.Count} id = {device.DiscoveryInfo.Id} name = {device.DiscoveryInfo.Name} ip = {device.DiscoveryInfo.Ip}:{device.DiscoveryInfo.Port} stateNew = {stateNew} stateOld = {stateOld} exception = {ex.Message}");
            }
        }

        /// <summary>
        /// Set-only; the value goes straight to native code and nothing is cached, so it cannot be
        /// read back here.
        /// </summary>
        public ushort ReplyPort
        {
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_disco_reply_port((_host.Driver as Driver)!.DangerousGetHandle(), value, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            }
        }

        /// <summary>
        /// Set-only. It maps the enum to the string the native call expects, and any value outside
        /// the three listed falls back to "device"; for example, (Mode)99 sends "device".
        /// </summary>
        public Mode Mode
        {
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_mode((_host.Driver as Driver)!.DangerousGetHandle(), value switch
                {
                    Mode.Device => "device",
                    Mode.Controller => "controller",
                    Mode.Router => "router",
                    _ => "device"
                }, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            }
        }

        /// <summary>
        /// Unlike the interval properties, both the getter and the setter call native code each
        /// time, so each read reflects the native state.
        /// </summary>
        public bool SendDiscos
        {
            get
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
                var result = Interop.discovery_service_get_send_discos((_host.Driver as Driver)!.DangerousGetHandle(), out var value, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                return value;
            }
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_send_discos((_host.Driver as Driver)!.DangerousGetHandle(), value, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            }
        }

        /// <summary>
        /// Reads and writes go to native code each time, as with SendDiscos.
        /// </summary>
        public bool ReplyDiscos
        {
            get
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
                var result = Interop.discovery_service_get_reply_discos((_host.Driver as Driver)!.DangerousGetHandle(), out var value, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                return value;
            }
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_reply_discos((_host.Driver as Driver)!.DangerousGetHandle(), value, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            }
        }

        /// <summary>
        /// The getter returns the cached field. The setter passes the field by ref so native code
        /// can write back the interval it actually applied, and the log shows the requested value
        /// next to the stored one. If native code stores a different value than requested, later
        /// reads return the stored one.
        /// </summary>
        public uint UdpDiscoInterval
        {
            get
            {
                return _intervalUdp;
            }
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_interval((_host.Driver as Driver)!.DangerousGetHandle(), value, ref _intervalUdp, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value} result = {_intervalUdp}");
            }
        }

        /// <summary>
        /// Uses the keep-alive interval native call. As with UdpDiscoInterval, the value native
        /// code writes back through ref is what the getter returns.
        /// </summary>
        public uint TcpDiscoInterval
        {
            get
            {
                return _intervalTcp;
            }
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_keep_alive_interval((_host.Driver as Driver)!.DangerousGetHandle(), value, ref _intervalTcp, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value} result = {_intervalTcp}");
            }
        }

        /// <summary>
        /// Returns zero until first set; after that it returns whatever the native call wrote back
        /// through ref.
        /// </summary>
        public uint ReplyTimeout
        {
            get
            {
                return _replyTimeout;
            }
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_reply_timeout((_host.Driver as Driver)!.DangerousGetHandle(), value, ref _replyTimeout, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle()} value = {value} result = {_replyTimeout}");
            }
        }

        /// <summary>
        /// Returns zero until first set; after that it returns whatever the native call wrote back
        /// through ref.
        /// </summary>
        public uint LockStepTimeout
        {
            get
            {
                return _lockStepTimeout;
            }
            set
            {
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} value = {value}");
                var result = Interop.discovery_service_set_lock_step_timeout((_host.Driver as Driver)!.DangerousGetHandle(), value, ref _lockStepTimeout, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle()} value = {value} result = {_lockStepTimeout}");
            }
        }

        /// <summary>
        /// No paused flag is kept here, so the managed side cannot report whether discovery is
        /// paused; Resume is the matching native call.
        /// </summary>
        public void Pause()
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            var result = Interop.discovery_service_pause((_host.Driver as Driver)!.DangerousGetHandle(), _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
        }

        /// <summary>
        /// Like Pause, it calls native code directly and keeps no state.
        /// </summary>
        public void Resume()
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            var result = Interop.discovery_service_resume((_host.Driver as Driver)!.DangerousGetHandle(), _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
        }

        /// <summary>
        /// A single native call; this class does not clear its own device dictionary or cached
        /// intervals here.
        /// </summary>
        public void Reset()
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            var result = Interop.discovery_service_reset((_host.Driver as Driver)!.DangerousGetHandle(), _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
        }

        /// <summary>
        /// Turns keep-alive on for all devices through one native call; the per-device overloads
        /// below use a different native entry point.
        /// </summary>
        public void EnableTcpDisco()
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            var result = Interop.discovery_service_keep_alive_all((_host.Driver as Driver)!.DangerousGetHandle(), true, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
        }

        /// <summary>
        /// Turns keep-alive off for all devices through one native call.
        /// </summary>
        public void DisableTcpDisco()
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x}");
            var result = Interop.discovery_service_keep_alive_all((_host.Driver as Driver)!.DangerousGetHandle(), false, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
        }

        /// <summary>
        /// Turns keep-alive on or off for the named devices only, one native call per device.
        /// </summary>
        public void EnableTcpDisco(string[] devices)
        {
            // string.Join throws ArgumentNullException for a null array before any native call. An
            // empty array makes no native calls. Devices are processed in order, and the first
            // non-zero code throws, so earlier devices are already enabled and later ones are left
            // untouched.
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} devices = {string.Join(", ", devices)}");
            foreach (var device in devices)
            {
                var result = Interop.discovery_service_keep_alive((_host.Driver as Driver)!.DangerousGetHandle(), device, true, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            }
        }

        /// <summary>
        /// Same failure behaviour as the enable overload: earlier devices are disabled already when
        /// a later one fails, and an empty array only logs.
        /// </summary>
        public void DisableTcpDisco(string[] devices)
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} devices = {string.Join(", ", devices)}");
            foreach (var device in devices)
            {
                var result = Interop.discovery_service_keep_alive((_host.Driver as Driver)!.DangerousGetHandle(), device, false, _host._loggerNativeCallback);
                if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            }
        }

        /// <summary>
        /// Asks native code for one device's keep-alive disabled flag each time; nothing is cached.
        /// </summary>
        public bool IsTcpDiscoDisabled(string device)
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} device = {device}");
            var result = Interop.discovery_service_keep_alive_disabled((_host.Driver as Driver)!.DangerousGetHandle(), device, out var value, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
            return value;
        }

        /// <summary>
        /// Called synchronously inside the native callback wrapper, not through the queue. Its
        /// return value is the answer native code receives, and an unset handler means the answer
        /// is false.
        /// </summary>
        public Func<VerificationCodeInfo, bool>? VerificationCodeReplyCallback { get; set; }

        /// <summary>
        /// Same contract as the reply handler, for incoming verification-code requests.
        /// </summary>
        public Func<VerificationCodeInfo, bool>? VerificationCodeRequestCallback { get; set; }

        /// <summary>
        /// Called inside the native callback, with an AuthenticateInfo built from the payload; null
        /// or false answers false.
        /// </summary>
        public Func<AuthenticateInfo, bool>? AuthenticateReplyCallback { get; set; }

        public Func<AuthenticateInfo, bool>? AuthenticateRequestCallback { get; set; }

        /// <summary>
        /// Called inside the native callback with a StartTlsInfo; null or false answers false.
        /// </summary>
        public Func<StartTlsInfo, bool>? StartTlsReplyCallback { get; set; }

        public Func<StartTlsInfo, bool>? StartTlsRequestCallback { get; set; }

        /// <summary>
        /// The MAC string is passed unchanged to native code, and a non-zero code throws.
        /// </summary>
        public void SendRebootRequest(string mac)
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} mac = {mac}");
            var result = Interop.discovery_service_send_reboot_request((_host.Driver as Driver)!.DangerousGetHandle(), mac, _host._loggerNativeCallback);
            if (result != 0) throw new Exception($"HControl interoperability error : driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
        }

        /// <summary>
        /// Called inside the native reboot-reply callback; the wrapper answers false when this is
        /// null.
        /// </summary>
        public Func<RebootInfo, bool>? RebootReplyCallback { get; set; }

        /// <summary>
        /// Called inside the native reboot-request callback; its bool is the answer returned to
        /// native code.
        /// </summary>
        public Func<RebootInfo, bool>? RebootRequestCallback { get; set; }

        public void SendLocateRequest(LocateIdentifyInfo info)
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} info = {LocateIdentifyInfoJson.ToJson(info).ToJsonString()}");
        }

        /// <summary>
        /// Shares LocateIdentifyInfo with the identify handlers; answers false when unset.
        /// </summary>
        public Func<LocateIdentifyInfo, bool>? LocateReplyCallback { get; set; }

        /// <summary>
        /// Called for incoming locate requests; its return value is passed back to native code.
        /// </summary>
        public Func<LocateIdentifyInfo, bool>? LocateRequestCallback { get; set; }

        /// <summary>
        /// Linear scan over all cached devices that compares ids without regard to case and returns
        /// the first match. It returns null when the JSON has no id or nothing matches.
        /// </summary>
        DiscoveredDevice? FindById(JsonElement jsonInfo)
        {
            var id = jsonInfo.Id();
            if (string.IsNullOrEmpty(id)) return null;
            return _discoveredDevices.Values.FirstOrDefault(elem => string.Equals(elem.DiscoveryInfo.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public void SendIdentifyRequest(LocateIdentifyInfo info)
        {
            _logger?.Debug()?.Invoke($"driver = {(_host.Driver as Driver)?.DangerousGetHandle():x} info = {LocateIdentifyInfoJson.ToJson(info).ToJsonString()}");
        }

        /// <summary>
        /// Called inside the native identify-reply callback; answers false when unset.
        /// </summary>
        public Func<LocateIdentifyInfo, bool>? IdentifyReplyCallback { get; set; }

        /// <summary>
        /// Called for incoming identify requests; its return value is what native code receives.
        /// </summary>
        public Func<LocateIdentifyInfo, bool>? IdentifyRequestCallback { get; set; }
    }
}
