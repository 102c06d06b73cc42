/*
 * Holds the presets of one type/group pair and tracks which preset was last recalled and whether
 * live storage has drifted from it. InitializeData loads preset names from the auxiliary path,
 * restores 'Last recalled' and 'Dirty' from the storage path, and subscribes to storage change
 * notifications. ExecuteRecall applies a preset and persists the new last-recalled name and dirty
 * flag. ExecuteUpdate saves a preset and writes a new shared version value. The change handler
 * recomputes the dirty flag when a parameter of the last recalled preset changes, and one lock
 * guards all of these, including the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
	public class PresetGroup
	{
		public IStorage                  Storage          { get; private set; }
		public string                    AuxiliaryPath    { get; private set; }
		public string                    StoragePath      { get; private set; }
		public string                    Type             { get; private set; }
		public string                    Name             { get; private set; }
		/// <summary>
		/// Read-only live view over _presets; it stays the same object across reloads.
		/// </summary>
		public IReadOnlyList<Preset>     Presets          { get; private set; }
		public Preset                    LastRecalled     { get; private set; }
		/// <summary>
		/// Written to the 'Dirty' parameter under StoragePath each time it is recomputed.
		/// </summary>
		public bool                      IsLastRecalledDirty { get; private set; }

		private readonly ILoggerFactory  _loggerFactory;
		private readonly ILogger         _logger;
		private readonly object          _syncLock        = new object();

		private readonly List<Preset>    _presets         = new List<Preset>();

		public PresetGroup(ILoggerFactory loggerFactory)
		{
			_loggerFactory = loggerFactory;
			_logger        = _loggerFactory?.CreateLogger<PresetGroup>();

			_logger.Debug()?.Invoke("");

			Presets = new System.Collections.ObjectModel.ReadOnlyCollection<Preset>(_presets);
		}

		public void InitializeData(IStorage storage, string type, string name, string auxiliaryPath, string storagePath)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"Type = {Type} Name = {Name} type = {type} name = {name} auxiliaryPath = {auxiliaryPath} storagePath = {storagePath}");

				Storage       = storage;
				Type          = type;
				Name          = name;
				AuxiliaryPath = auxiliaryPath;
				StoragePath   = storagePath;

				// Presets of an earlier load are released, so loading again gives no duplicates.
				_presets.ForEach(elem => elem.UninitializeData());
				_presets.Clear();

				// A missing presets list reads as an empty string and yields no presets. Presets
				// whose Parameters are still null after loading are discarded.
				var presetsValue = Storage.GetString($"{AuxiliaryPath}/.$.presets.aux.presets", "");
				var presets      = presetsValue.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
				foreach (var preset in presets)
				{
					var presetEntity = new Preset(_loggerFactory);
					presetEntity.InitializeData(Storage, preset, $"{AuxiliaryPath}/{preset}");

					if (presetEntity.Parameters == null)
					{
						presetEntity.UninitializeData();
						continue;
					}

					_presets.Add(presetEntity);
				}

				var lastRecalledValue    = Storage.GetString($"{StoragePath}/Last recalled", "");
				if (string.IsNullOrEmpty(lastRecalledValue))
				{
					return;
				}

				// The stored name must exactly match a loaded preset; otherwise nothing is
				// restored and no change subscription is made here.
				LastRecalled     = _presets.FirstOrDefault(elem => string.Equals(elem.Name, lastRecalledValue));
				if (LastRecalled == null)
				{
					return;
				}

				IsLastRecalledDirty = Storage.GetBoolean($"{StoragePath}/Dirty", false);
				// Removing before adding keeps a single subscription when InitializeData runs
				// again on the same storage.
				Storage.ParameterChangedCallback -= StorageParameterChanged;
				Storage.ParameterChangedCallback += StorageParameterChanged;
			}
		}

		public void UninitializeData()
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"Type = {Type} Name = {Name}");

				// Unsubscribing first stops storage callbacks from reaching a group whose fields
				// are being cleared.
				var storage = Storage;
				if (storage != null)
				{
					storage.ParameterChangedCallback -= StorageParameterChanged;
				}

				Storage             = null;
				Type                = null;
				Name                = null;
				AuxiliaryPath       = null;
				StoragePath         = null;
				LastRecalled        = null;
				IsLastRecalledDirty = false;

				foreach (var preset in _presets)
				{
					preset.UninitializeData();
				}

				_presets.Clear();
			}
		}

		public PresetExecuteResult ExecuteRecall(string preset)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"Type = {Type} Name = {Name} preset = {preset}");

				if (Storage == null)
				{
					return PresetExecuteResult.InternalError;
				}

				var presetEntity = _presets.FirstOrDefault(elem => elem.Name == preset);
				if (presetEntity == null)
				{
					return PresetExecuteResult.NoPreset;
				}

				// Recalling the preset that is already active and not dirty does nothing, so no
				// parameters are written.
				if (presetEntity == LastRecalled && !presetEntity.IsDirty())
				{
					return PresetExecuteResult.NoChanges;
				}

				// The handler is detached while the recall writes its parameters, so those writes
				// do not each trigger a dirty check. The flag is computed once afterwards and the
				// handler is reattached.
				Storage.ParameterChangedCallback -= StorageParameterChanged;

				LastRecalled = presetEntity;
				// The name is persisted before the recall runs, so it changes whatever result the
				// recall returns.
				Storage.SetParameter($"{StoragePath}/Last recalled", "variant", JsonSerializer.SerializeToElement(LastRecalled.Name));
				var result = LastRecalled.ExecuteRecall();

				IsLastRecalledDirty = LastRecalled.IsDirty();
				Storage.SetParameter($"{StoragePath}/Dirty", "variant", JsonSerializer.SerializeToElement(IsLastRecalledDirty));

				Storage.ParameterChangedCallback += StorageParameterChanged;

				return result;
			}
		}

		public PresetExecuteResult ExecuteUpdate(string preset)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"Type = {Type} Name = {Name} preset = {preset}");

				if (Storage == null)
				{
					return PresetExecuteResult.InternalError;
				}

				var presetEntity = _presets.FirstOrDefault(elem => elem.Name == preset);
				if (presetEntity == null)
				{
					return PresetExecuteResult.NoPreset;
				}

				// Only a preset that reports itself dirty is saved; otherwise the result is
				// NoChanges.
				if (!presetEntity.IsDirty())
				{
					return PresetExecuteResult.NoChanges;
				}

				var result = presetEntity.ExecuteUpdate();

				// When the active preset is updated, its dirty state is re-read and persisted;
				// updating any other preset leaves the flag alone.
				if (presetEntity == LastRecalled)
				{
					IsLastRecalledDirty = LastRecalled.IsDirty();
					Storage.SetParameter($"{StoragePath}/Dirty", "variant", JsonSerializer.SerializeToElement(IsLastRecalledDirty));
				}

				// One new GUID string is written to both version parameters on every update that
				// reaches this point, whatever the update returned, so both trees carry the same
				// value.
				var version = JsonSerializer.SerializeToElement(Guid.NewGuid().ToString());
				Storage.SetParameter("/Auxiliary/Presets/Version", "string", version);
				Storage.SetParameter("/Presets/Version", "string", version);

				return result;
			}
		}

		private void StorageParameterChanged(string path, string format)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"Type = {Type} Name = {Name} path = {path} format = {format}");

				// Without a last recalled preset that has parameters, there is nothing to compare
				// the change against.
				if (LastRecalled?.Parameters == null)
				{
					return;
				}

				// Paths are compared case-insensitively. When nothing matches, the default element
				// with a null Key comes back and the change is ignored.
				var match = LastRecalled.Parameters.FirstOrDefault(elem => string.Equals(elem.Key, path, StringComparison.OrdinalIgnoreCase));
				if (match.Key == null)
				{
					return;
				}

				IsLastRecalledDirty = LastRecalled.IsDirty();
				Storage?.SetParameter($"{StoragePath}/Dirty", "variant", JsonSerializer.SerializeToElement(IsLastRecalledDirty));
			}
		}
    }
}
