/*
 * Builds an in-memory index of preset groups read from storage and routes recall and update
 * requests to the matching group. InitializeData reads a '|'-separated list of types from the
 * auxiliary tree. For each type it reads a '|'-separated list of groups and keeps a PresetGroup
 * for every group that loaded at least one preset. ExecuteRecall and ExecuteUpdate find the group
 * by type and name, delegate to it, and report the outcome to an optional event log supplied by
 * InitializeDependencies. All public methods serialize on one lock, and UninitializeData releases
 * the groups and clears the storage references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
	public class PresetCache
	{
		public IStorage Storage { get; private set; }
		public string AuxiliaryPath { get; private set; }
		public string StoragePath { get; private set; }
		/// <summary>
		/// Read-only live view over _presetGroups, created once in the constructor, so it reflects
		/// later additions and clears without being replaced.
		/// </summary>
		public IReadOnlyList<PresetGroup> Groups { get; private set; }

		private readonly ILoggerFactory _loggerFactory;
		private readonly ILogger       _logger;
		private readonly object        _syncLock             = new object();
		/// <summary>
		/// Optional; it is null before InitializeDependencies and after UninitializeDependencies,
		/// and then recall and update results are not logged.
		/// </summary>
		private          LocalEventLog _localEventLog;

		private readonly List<PresetGroup> _presetGroups = new List<PresetGroup>();

		public PresetCache(ILoggerFactory loggerFactory)
		{
			_loggerFactory = loggerFactory;
			_logger        = _loggerFactory?.CreateLogger<PresetCache>();

			_logger.Debug()?.Invoke("");

			Groups = new System.Collections.ObjectModel.ReadOnlyCollection<PresetGroup>(_presetGroups);
		}

		public void InitializeDependencies(IServiceProvider serviceProvider)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke("");

				_localEventLog = serviceProvider.GetService<LocalEventLog>();
			}
		}

		public void UninitializeDependencies()
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke("");

				_localEventLog = null;
			}
		}

		/// <summary>
		/// Null storage or an empty path leaves the cache untouched. A failure to read the type
		/// list returns early with Storage and both paths already set but no groups. Groups are
		/// appended to the existing list, which only UninitializeData clears.
		/// </summary>
		public void InitializeData(IStorage storage, string auxiliaryPath, string storagePath)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"auxiliaryPath = {auxiliaryPath} storagePath = {storagePath}");

				if (storage == null)
				{
					return;
				}

				if (string.IsNullOrEmpty(auxiliaryPath) || string.IsNullOrEmpty(storagePath))
				{
					return;
				}

				Storage       = storage;
				AuxiliaryPath = auxiliaryPath;
				StoragePath   = storagePath;
				if (Storage.GetParameter($"{AuxiliaryPath}/.$.presets.aux.types", "variant", out var typesValue) != StorageDefinitions.Result.PathOk)
				{
					return;
				}

				if (typesValue.ValueKind != JsonValueKind.String)
				{
					return;
				}

				var types = typesValue.GetString();
				if (types == null)
				{
					return;
				}

				// For example, a types value of 'a | b||c' yields a, b and c, since empty entries
				// are dropped and whitespace is trimmed.
				foreach (var type in types.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				{
					// A type without a readable groups value is skipped, but a groups value that
					// is present and not a string, or is null, ends loading for every remaining
					// type.
					if (Storage.GetParameter($"{AuxiliaryPath}/{type}/.$.presets.aux.groups", "variant", out var groupsValue) != StorageDefinitions.Result.PathOk)
					{
						continue;
					}

					if (groupsValue.ValueKind != JsonValueKind.String)
					{
						return;
					}

					var groups = groupsValue.GetString();
					if (groups == null)
					{
						return;
					}

					foreach (var group in groups.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
					{
						var presetGroup = new PresetGroup(_loggerFactory);
						presetGroup.InitializeData(Storage, type, group, $"{AuxiliaryPath}/{type}/{group}", $"{StoragePath}/{type}/{group}");

						// Groups with no usable presets are released and left out, so later
						// lookups report them as missing.
						if (presetGroup.Presets.Count == 0)
						{
							presetGroup.UninitializeData();
							continue;
						}

						_presetGroups.Add(presetGroup);
					}
				}
			}
		}

		public void UninitializeData()
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke("");

				Storage       = null;
				AuxiliaryPath = null;
				StoragePath   = null;

				foreach (var group in _presetGroups)
				{
					group.UninitializeData();
				}

				_presetGroups.Clear();
			}
		}

		public PresetExecuteResult ExecuteRecall(string type, string group, string preset)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"type = {type} group = {group} preset = {preset}");

				// The event log is written inside the lock once the result is known, so each call
				// is recorded with its outcome, including lookup failures.
				var result = ExecuteRecallCore(type, group, preset);
				_localEventLog?.LogPresetRecall(type, group, preset, result);
				return result;
			}
		}

		private PresetExecuteResult ExecuteRecallCore(string type, string group, string preset)
		{
			_logger.Debug()?.Invoke($"type = {type} group = {group} preset = {preset}");

			if (Storage == null)
			{
				return PresetExecuteResult.InternalError;
			}

			// The lookup is an exact, case-sensitive match on both type and name; if two groups
			// share them, the first one wins.
			var presetGroup = _presetGroups.FirstOrDefault(elem => elem.Type == type && elem.Name == group);
			// The failure is narrowed in order: no groups at all gives NoPresets, an unknown type
			// gives NoType, and a known type with an unknown group gives NoGroup. For example,
			// with groups only under type 'x', asking for ('y', 'g') yields NoType and ('x', 'h')
			// yields NoGroup.
			if (presetGroup == null)
			{
				if (_presetGroups.Count == 0)
				{
					return PresetExecuteResult.NoPresets;
				}

				var typeFound = _presetGroups.Any(elem => elem.Type == type);
				if (!typeFound)
				{
					return PresetExecuteResult.NoType;
				}

				return PresetExecuteResult.NoGroup;
			}

			return presetGroup.ExecuteRecall(preset);
		}

		public PresetExecuteResult ExecuteUpdate(string type, string group, string preset)
		{
			lock (_syncLock)
			{
				_logger.Debug()?.Invoke($"type = {type} group = {group} preset = {preset}");

				var result = ExecuteUpdateCore(type, group, preset);
				_localEventLog?.LogPresetUpdate(type, group, preset, result);
				return result;
			}
		}

		/// <summary>
		/// Mirrors ExecuteRecallCore, including its failure ordering, but delegates to the group's
		/// update.
		/// </summary>
		private PresetExecuteResult ExecuteUpdateCore(string type, string group, string preset)
		{
			_logger.Debug()?.Invoke($"type = {type} group = {group} preset = {preset}");

			if (Storage == null)
			{
				return PresetExecuteResult.InternalError;
			}

			var presetGroup = _presetGroups.FirstOrDefault(elem => elem.Type == type && elem.Name == group);
			if (presetGroup == null)
			{
				if (_presetGroups.Count == 0)
				{
					return PresetExecuteResult.NoPresets;
				}

				var typeFound = _presetGroups.Any(elem => elem.Type == type);
				if (!typeFound)
				{
					return PresetExecuteResult.NoType;
				}

				return PresetExecuteResult.NoGroup;
			}

			return presetGroup.ExecuteUpdate(preset);
		}
	}
}
