/*
 * Records application, discovery and network events in the event store of an IStorage service and
 * reads them back. InitializeDependencies must run first: it fetches IStorage from the service
 * provider and hooks its parameter-change callback. Until then, and after
 * UninitializeDependencies, events are dropped and RetrieveEvents returns an empty array. Each
 * named Log method fixes a message, a priority and a category, then funnels into
 * LogEvent(EventLogInfo), which hands the entry to storage. StorageParameterChanged turns changes
 * to the device name, location and admin password paths into Audit entries.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FENVINIX.Foundation
{
    public class LocalEventLog
    {
        // Private Objects

        private readonly ILogger? _logger;

        /// <summary>
        /// Read only for the IStorage lookup in InitializeDependencies, and set to null again on
        /// uninitialize.
        /// </summary>
        private IServiceProvider? _serviceProvider;

        /// <summary>
        /// The store every LogEvent call writes to and StorageParameterChanged reads from; null
        /// means not initialized.
        /// </summary>
        private IStorage? _localStorage;

        // Values

        public const string CategoryApplication = "Application";
        /// <summary>
        /// CategoryDiscovery groups discovery start and stop entries, and CategoryNetwork groups
        /// remote requests, subscription errors and paired-device changes; the rest use
        /// CategoryApplication.
        /// </summary>
        public const string CategoryDiscovery = "Discovery";
        public const string CategoryNetwork = "Network";

        /// <summary>
        /// Taken only by InitializeDependencies and UninitializeDependencies, so swapping the
        /// storage and moving the callback happen as one step.
        /// </summary>
        private readonly object _syncLock = new();

        // Constructor

        public LocalEventLog(ILoggerFactory loggerFactory)
        {
            // A null loggerFactory leaves _logger null.
            _logger = loggerFactory?.CreateLogger<LocalEventLog>();
            _logger.Debug()?.Invoke("");
        }

        // Methods

        public void InitializeDependencies(IServiceProvider serviceProvider)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("");

                _serviceProvider = serviceProvider;

                // A null provider yields null here, as does a provider with no IStorage
                // registered; either way the log ends up detached from storage.
                var localStorage = _serviceProvider?.GetService<IStorage>();
                // Rehooking only when the instance differs keeps StorageParameterChanged
                // subscribed once, so calling again with the same storage adds no second handler.
                // The old storage is unhooked first so it no longer reports its changes to this
                // log.
                if (localStorage != _localStorage)
                {
                    if (_localStorage != null)
                        _localStorage.ParameterChangedCallback -= StorageParameterChanged;
                    _localStorage = localStorage;
                    if (_localStorage != null)
                        _localStorage.ParameterChangedCallback += StorageParameterChanged;
                }
            }
        }

        public void UninitializeDependencies()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("");

                _serviceProvider = null;

                // The handler is removed before the reference is dropped, so the old storage no
                // longer calls back into this log.
                if (_localStorage != null)
                    _localStorage.ParameterChangedCallback -= StorageParameterChanged;
                _localStorage = null;
            }
        }

        /// <summary>
        /// mark and priority are passed to storage unchanged, and the filtering they do is left to
        /// the IStorage implementation. With no storage, or a null result, the caller gets an empty
        /// array.
        /// </summary>
        public EventLogInfo[] RetrieveEvents(long mark, EventLogPriority priority)
        {
            return _localStorage?.RetrieveEvents(mark, priority) ?? [];
        }

        public void LogEvent(EventLogInfo info)
        {
            _logger.Debug()?.Invoke($"info = {info}");

            _localStorage?.StoreEvent(info);
        }

        /// <summary>
        /// Stamps the entry with DateTime.UtcNow, while the overload below takes the caller's time
        /// as given, without converting its kind.
        /// </summary>
        public void LogEvent(EventLogPriority priority, string category, string text)
        {
            _logger.Debug()?.Invoke($"priority = {priority} category = {category} text = {text}");

            LogEvent(new EventLogInfo { Time = DateTime.UtcNow, Priority = priority, Category = category, Event = text });
        }

        public void LogEvent(DateTime dateTime, EventLogPriority priority, string category, string text)
        {
            _logger.Debug()?.Invoke($"dateTime = {dateTime} priority = {priority} category = {category} text = {text}");

            LogEvent(new EventLogInfo { Time = dateTime, Priority = priority, Category = category, Event = text });
        }

        /// <summary>
        /// The version is wrapped in double quotes inside the message, and the string arguments of
        /// the helpers below are quoted the same way.
        /// </summary>
        public void LogApplicationStarted(string version)
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, "Application started : version = \"" + version + "\"");
        }

        public void LogApplicationExiting(string version)
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, "Application exiting : version = \"" + version + "\"");
        }

        public void LogDiscoveryStarted()
        {
            LogEvent(EventLogPriority.Information, CategoryDiscovery, "Discovery started");
        }

        public void LogDiscoveryStopped()
        {
            LogEvent(EventLogPriority.Information, CategoryDiscovery, "Discovery stopped");
        }

        /// <summary>
        /// Only an unexpected stop is an Error; the normal start and stop entries are Information.
        /// </summary>
        public void LogDiscoveryStoppedUnexpectedly()
        {
            LogEvent(EventLogPriority.Error, CategoryDiscovery, "Discovery stopped unexpectedly");
        }

        public void LogDeploymentError(string error)
        {
            LogEvent(EventLogPriority.Error, CategoryApplication, "Deployment error : \"" + error + "\"");
        }

        public void LogFullDeployment(string name, string project)
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, $"Panel deployed : name = \"{name}\" project = \"{project}\"");
        }

        public void LogFullDeploymentSideloaded(string name, string project)
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, $"Panel sideloaded : name = \"{name}\" project = \"{project}\"");
        }

        public void LogPresetsDeployment()
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, "Presets deployed");
        }

        public void LogPresetsDeploymentSideloaded()
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, "Presets sideloaded");
        }

        public void LogParametersSynchronization()
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, "Parameters synchronization deployed");
        }

        public void LogParametersSynchronizationSideloaded()
        {
            LogEvent(EventLogPriority.Information, CategoryApplication, "Parameters synchronization sideloaded");
        }

        /// <summary>
        /// Each Locally/Remotely pair differs only in its message text, and all of these remove,
        /// restart and reset commands log at Warning.
        /// </summary>
        public void LogLogsRemovedInitiatedLocally()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Logs removed, command initiated locally");
        }

        public void LogLogsRemovedInitiatedRemotely()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Logs removed, command initiated remotely");
        }

        public void LogHControlRestartedInitiatedLocally()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "HControl restarted, command initiated locally");
        }

        public void LogHControlRestartedInitiatedRemotely()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "HControl restarted, command initiated remotely");
        }

        public void LogPanelRemovedInitiatedLocally()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Panel removed, command initiated locally");
        }

        public void LogPanelRemovedInitiatedRemotely()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Panel removed, command initiated remotely");
        }

        public void LogFactoryResetInitiatedLocally()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Factory reset, command initiated locally");
        }

        public void LogFactoryResetInitiatedRemotely()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Factory reset, command initiated remotely");
        }

        public void LogRebootRequestReceived()
        {
            LogEvent(EventLogPriority.Warning, CategoryNetwork, "Reboot request received");
        }

        /// <summary>
        /// Locate, identify and set-IP requests are only recorded here; the message states they are
        /// not supported and nothing else is done.
        /// </summary>
        public void LogLocateRequestReceived()
        {
            LogEvent(EventLogPriority.Warning, CategoryNetwork, "Locate request received and not supported");
        }

        public void LogIdentifyRequestReceived()
        {
            LogEvent(EventLogPriority.Warning, CategoryNetwork, "Identify request received and not supported");
        }

        public void LogSetIpRequestReceived()
        {
            LogEvent(EventLogPriority.Warning, CategoryNetwork, "Set Ip request received and not supported");
        }

        /// <summary>
        /// The Audit entries below trace user actions and configuration edits. The device name,
        /// location and password ones are raised by StorageParameterChanged.
        /// </summary>
        public void LogUserOpenedSettingsScreen()
        {
            LogEvent(EventLogPriority.Audit, CategoryApplication, "Application settings screen was opened by user");
        }

        public void LogConfigurationDeviceNameChanged(string name)
        {
            LogEvent(EventLogPriority.Audit, CategoryApplication, "HControl device name changed : name = \"" + name + "\"");
        }

        public void LogConfigurationDeviceLocationChanged(string location)
        {
            LogEvent(EventLogPriority.Audit, CategoryApplication, "HControl device location changed : location = \"" + location + "\"");
        }

        /// <summary>
        /// Only the fact of the change is logged, never the password value.
        /// </summary>
        public void LogControlSettingsAdminPasswordChanged()
        {
            LogEvent(EventLogPriority.Audit, CategoryApplication, "Application admin password changed");
        }

        public void LogPresetRecall(string type, string group, string preset, PresetExecuteResult result)
        {
            LogPresetExecute("recall", type, group, preset, result);
        }

        public void LogPresetUpdate(string type, string group, string preset, PresetExecuteResult result)
        {
            LogPresetExecute("update", type, group, preset, result);
        }

        /// <summary>
        /// The message text comes from ExecuteExtensions.PresetExecuteResultToString and the switch
        /// picks the priority. Example: a recall ending in NoGroup logs a Warning, NoChanges logs
        /// Information, and InternalError logs an Error.
        /// </summary>
        public void LogPresetExecute(string command, string type, string group, string preset, PresetExecuteResult result)
        {
            var message = ExecuteExtensions.PresetExecuteResultToString(command, type, group, preset, result);

            switch (result)
            {
                case PresetExecuteResult.Success: LogEvent(EventLogPriority.Audit, CategoryApplication, message); return;

                case PresetExecuteResult.InternalError: LogEvent(EventLogPriority.Error, CategoryApplication, message); return;
                case PresetExecuteResult.NoPresets: LogEvent(EventLogPriority.Warning, CategoryApplication, message); return;
                case PresetExecuteResult.NoType: LogEvent(EventLogPriority.Warning, CategoryApplication, message); return;
                case PresetExecuteResult.NoGroup: LogEvent(EventLogPriority.Warning, CategoryApplication, message); return;
                case PresetExecuteResult.NoPreset: LogEvent(EventLogPriority.Warning, CategoryApplication, message); return;
                case PresetExecuteResult.NoParameters: LogEvent(EventLogPriority.Warning, CategoryApplication, message); return;

                case PresetExecuteResult.NoChanges: LogEvent(EventLogPriority.Information, CategoryApplication, message); return;

                // Any PresetExecuteResult not listed above throws instead of logging, so a new
                // result value needs its own case here.
                default: throw new Exception("Unexpected");
            }
        }

        /// <summary>
        /// Pairing is an Audit entry, while unpairing is a Warning.
        /// </summary>
        public void LogPairedToDevice(string name, string id)
        {
            LogEvent(EventLogPriority.Audit, CategoryApplication, $"Paired to the device with Name = \"{name}\" and Id = \"{id}\"");
        }

        public void LogUnpairedFromDevice(string name, string id)
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, $"Unpaired from the device with Name = \"{name}\" and Id = \"{id}\"");
        }

        public void LogSubscriptionErrorParameterNonPoll(string asset, string path, string format)
        {
            LogEvent(EventLogPriority.Error, CategoryNetwork, $"Subscription error for parameter Asset = \"{asset}\" Path = \"{path}\" Format = \"{format}\"");
        }

        public void LogSubscriptionErrorParameterPoll(string asset, string path, string format)
        {
            LogEvent(EventLogPriority.Error, CategoryNetwork, $"Subscription error for poll parameter Asset = \"{asset}\" Path = \"{path}\" Format = \"{format}\"");
        }

        /// <summary>
        /// Takes only the asset and reports a poll subscription with an unknown path, rather than a
        /// failed subscription for a known path.
        /// </summary>
        public void LogSubscriptionErrorParameterPoll(string asset)
        {
            LogEvent(EventLogPriority.Error, CategoryNetwork, "Poll subscription contains unknown path Asset = \"" + asset + "\"");
        }

        /// <summary>
        /// The three paired-device change entries log under Network at Warning, with the new value
        /// first, then the old value, then the id.
        /// </summary>
        public void LogPairedDeviceChangedItsName(string id, string newName, string oldName)
        {
            LogEvent(EventLogPriority.Warning, CategoryNetwork, $"Paired device changed its name : New Name = \"{newName}\" Old Name = \"{oldName}\" and Id = \"{id}\"");
        }

        public void LogPairedDeviceChangedItsFingerprint(string id, string newFingerprint, string oldFingerprint)
        {
            LogEvent(EventLogPriority.Warning, CategoryNetwork, $"Paired device changed its fingerprint : New Fingerprint = \"{newFingerprint}\" Old Fingerprint = \"{oldFingerprint}\" and Id = \"{id}\"");
        }

        public void LogPairedDeviceChangedItsVersion(string id, string newVersion, string oldVersion)
        {
            LogEvent(EventLogPriority.Warning, CategoryNetwork, $"Paired device changed its version : New Version = \"{newVersion}\" Old Version = \"{oldVersion}\" and Id = \"{id}\"");
        }

        public void LogFirmwareUpdateRequestReceived()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Firmware update request received");
        }

        public void LogFirmwareUpdateStart()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Firmware update started");
        }

        /// <summary>
        /// Stores one event per call, so the number of progress entries equals the number of calls.
        /// </summary>
        public void LogFirmwareUpdateProgress(int percent)
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, $"Firmware update is in progress : {percent}%");
        }

        public void LogFirmwareUpdateComplete()
        {
            LogEvent(EventLogPriority.Warning, CategoryApplication, "Firmware update complete");
        }

        // Private Methods

        private void StorageParameterChanged(string path, string format)
        {
            _logger.Debug()?.Invoke("path = " + path + " format = " + format);

            // Runs from the storage's ParameterChangedCallback, and paths compare
            // case-insensitively. The callback passes only path and format, so the new name and
            // location are read back from storage. Any other path is ignored.
            if (string.Equals(path, StorageExtensions.PathConfigurationDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                LogConfigurationDeviceNameChanged(_localStorage.GetConfigurationDeviceName());
            }
            else if (string.Equals(path, StorageExtensions.PathConfigurationDeviceLocation, StringComparison.OrdinalIgnoreCase))
            {
                LogConfigurationDeviceLocationChanged(_localStorage.GetConfigurationDeviceLocation());
            }
            else if (string.Equals(path, "/Control/Settings/Admin Password", StringComparison.OrdinalIgnoreCase))
            {
                LogControlSettingsAdminPasswordChanged();
            }
        }
    }
}
