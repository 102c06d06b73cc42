/*
 * Manages the lifetime of a native driver bound to a storage handle. Initialize creates the native
 * local state, builds the Driver and the discovery and file transfer services, and then registers
 * a command callback with native code. StartIo runs the driver on a thread pool task. Uninitialize
 * tears these down in largely reverse order. All three take _syncLock. Native log text and command
 * requests come back into managed code through delegates held in fields.
 */
using FENVINIX.Foundation;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using FENVINIX.HControl.Wrappers;
using Microsoft.Extensions.Logging;

namespace FENVINIX.HControl;

    public class LocalDevice : ILocalDevice
    {
        internal readonly ILoggerFactory _loggerFactory;
        internal readonly ILogger _loggerNative;
        private readonly ILogger _logger;
        /// <summary>
        /// Forwards native log text to _loggerNative as UTF-8, and is kept in a field so the
        /// delegate stays reachable while native code holds it.
        /// </summary>
        internal readonly Interop.StringInDelegate _loggerNativeCallback;
        
        public unsafe LocalDevice(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _loggerNative = loggerFactory?.CreateLogger(nameof(HControl) + ".Wrapper");
            _logger = loggerFactory?.CreateLogger<LocalDevice>();
            _logger.Debug()?.Invoke("");

            // When debug logging is off, the delegate stays null, and null is what the native
            // calls receive as their log callback; for example, a pointer to five ASCII bytes with
            // length 5 becomes a five-character string.
            _loggerNativeCallback = _loggerNative.Debug() == null
                ? null 
                : (data, length) => _loggerNative.Debug()?.Invoke(System.Text.Encoding.UTF8.GetString(data, (int)length));

            // Bound once here so the same delegate instance is registered in Initialize and kept
            // alive by the field.
            _executeCommandCallback = OnExecuteCommand;
        }

        public IStorage Storage { get; private set; }
        public IDriver Driver { get; private set; }
        public Task DriverIo { get; private set; }
        public Action<Task> DriverIoContinue { get; set; }
        public IDiscoveryService DiscoveryService { get; private set; }
        public IFileTransferService FileTransferService { get; private set; }

        /// <summary>
        /// Guards Initialize, Uninitialize and StartIo so that setup, teardown and I/O start never
        /// interleave.
        /// </summary>
        private readonly object _syncLock = new();
        /// <summary>
        /// Native local state handle, where zero means none is held; it stays set when driver
        /// deletion does not finish in time.
        /// </summary>
        private nint _localState = IntPtr.Zero;

        public void Initialize(IStorage storage)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("");
                // A second call does nothing while a driver exists.
                if (this.Driver != null) return;

                if (storage is not SafeHandle safeHandle)
                    throw new ArgumentException($"{nameof(Storage)} must be a {nameof(SafeHandle)}");

                // Assigned before the native calls, so it is already set if one of them throws.
                this.Storage = storage;

                // Local state is created before the Driver, which receives it together with the
                // raw storage handle.
                var result = Interop.local_state_create(ref _localState, _loggerNativeCallback);
                if (result != 0)
                {
                    throw new Exception($"HControl interoperability error : code = {result}");
                }

                this.Driver = new Driver(safeHandle.DangerousGetHandle(), _localState, this);

                this.DiscoveryService = new DiscoveryService(this);
                ((DiscoveryService)this.DiscoveryService).Initialize();

                this.FileTransferService = new FileTransferService(this);
                ((FileTransferService)this.FileTransferService).Initialize();


                // Registered after both services are created; from here native code can reach
                // OnExecuteCommand through the stored delegate.
                result = Interop.local_command_execute_callback(((Driver)this.Driver).DangerousGetHandle(), _executeCommandCallback, _loggerNativeCallback);
                if (result != 0)
                {
                    throw new Exception($"HControl interoperability error : driver = {(this.Driver as Driver)?.DangerousGetHandle():x} code = {result}");
                }
            }
        }

        public void Uninitialize()
        {
            lock (_syncLock)
            {
                // Teardown runs for every driver that Initialize made, whether or not I/O was
                // started.
                if (this.Driver is not Driver driver) return;

                var driverHandle = driver.DangerousGetHandle();
                _logger.Debug()?.Invoke($"step 1 : driver = {driverHandle:x}");

                ((DiscoveryService)this.DiscoveryService)?.Uninitialize();
                this.DiscoveryService = null;

                ((FileTransferService) this.FileTransferService)?.Uninitialize();
                this.FileTransferService = null;

                // The managed handler is cleared first, and the native registration is then
                // replaced with null.
                ExecuteCommandCallback = null;

                var result = Interop.local_command_execute_callback(driverHandle, null, _loggerNativeCallback);
                if (result != 0)
                {
                    throw new Exception($"HControl interoperability error : code = {result}");
                }

                _logger.Debug()?.Invoke($"step 2 : driver = {driverHandle:x}");

                // Delete runs on the thread pool and is waited on for at most one second; false
                // means it had not finished, and teardown continues anyway.
                var deleted = Task.Run(driver.Delete).Wait(TimeSpan.FromSeconds(1));

                _logger.Debug()?.Invoke($"step 3 : driver = {driverHandle:x} deleted = {deleted} IoCompleted = {DriverIo?.IsCompleted} IoCompletedSuccessfully = {DriverIo?.IsCompletedSuccessfully} " +
                                        $"IoCanceled = {DriverIo?.IsCanceled} IoFaulted = {DriverIo?.IsFaulted} IoException = {DriverIo?.Exception}");

                // Called after deletion, when the I/O loop has had its chance to return, so the
                // continuation sees its final status; without started I/O there is none to pass on.
                if (DriverIo != null)
                {
                    DriverIoContinue?.Invoke(DriverIo);
                }

                _logger.Debug()?.Invoke($"step 4 : driver = {driverHandle:x}");

                // Native local state is freed only when deletion finished in time; otherwise the
                // handle remains in _localState.
                if (deleted && _localState != IntPtr.Zero)
                {
                    result = Interop.utils_delete_local_state(_localState, _loggerNativeCallback);
                    if (result != 0)
                    {
                        throw new Exception($"HControl interoperability error : code = {result}");
                    }
                    _localState = IntPtr.Zero;
                }

                // Clears the device state kept in storage by writing an empty string.
                this.Storage?.SetConfigurationDeviceState(string.Empty);

                // With Driver back at null, a later Initialize builds everything again.
                this.Storage = null;
                this.Driver = null;
                this.DriverIo = null;
                this.DriverIoContinue = null;

                _logger.Debug()?.Invoke($"step 5 : driver = {driverHandle:x}");
            }
        }

        public void StartIo()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke($"driver = {(this.Driver as Driver)?.DangerousGetHandle():x}");

                if (this.Driver == null) return;
                // Only one I/O task runs per driver; later calls return until Uninitialize clears
                // DriverIo.
                if (DriverIo != null) return;

                DriverIo = Task.Run(() =>
                {
                    // Driver is read again inside the task, so the task returns without running if
                    // teardown cleared it first.
                    if (this.Driver is not Driver driver) return;

                    _logger.Debug()?.Invoke($"Start >> driver = {driver.DangerousGetHandle():x}");
                    // Runs on the pool thread, and the Finish entry is logged only after it
                    // returns.
                    driver.Run();
                    _logger.Debug()?.Invoke($"Finish >> driver = {driver.DangerousGetHandle():x}");
                });
            }
        }

        public Func<CommandInfo, (bool, string)> ExecuteCommandCallback { get; set; }
        public Func<SetIpInfo, bool> SetIpCallback { get; set; }
        public Func<string, (bool, string)> EnterFirmwareUpdateModeCallback { get; set; }

        private Wrappers.Interop.StringInBoolOutStringOutDelegate _executeCommandCallback;

        /// <summary>
        /// Native entry point for command requests: it reads containerJsonLength bytes at
        /// containerJson as JSON, converts them to CommandInfo and passes that to
        /// ExecuteCommandCallback.
        /// </summary>
        private unsafe bool OnExecuteCommand(byte* containerJson, nuint containerJsonLength, out string dataOut)
        {
            try
            {
                _logger.Debug()?.Invoke($"GetFileCallback >> driver = {(this.Driver as Driver)?.DangerousGetHandle():x} " +
                                        $"{nameof(containerJson)} = {containerJson != null} " +
                                        $"{nameof(containerJsonLength)} = {containerJsonLength}");

                var cmdInfo = CommandInfoJson.FromJson(JsonElement.Parse(new ReadOnlySpan<byte>(containerJson, (int)containerJsonLength)));

                (bool isOk, string dataOut) result = ExecuteCommandCallback?.Invoke(cmdInfo) ?? (false, "Unexpected");

                dataOut = result.dataOut;

                return result.isOk;
            }
            catch (Exception ex)
            {
                // Any parse or handler exception becomes a false result with "Unexpected", so no
                // exception propagates into the native caller.
                _logger.Error()?.Invoke($"exception = {ex.Message}");
                dataOut = "Unexpected";
                return false;
            }
        }
    }
