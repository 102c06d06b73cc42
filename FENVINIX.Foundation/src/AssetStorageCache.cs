/*
 * Routes parameter information, flag and write requests to the IAssetStorage registered under the
 * request's asset name in Items, a concurrent map that callers fill. An unknown asset gives a
 * default JsonElement or false without reaching any storage.
 */
using System.Collections.Concurrent;

namespace FENVINIX.Foundation;

public class AssetStorageCache : ISupportParameterInformation, ISupportSetParameters {

  private readonly ILogger? _logger;

  public ConcurrentDictionary<string, IAssetStorage> Items { get; } = new ConcurrentDictionary<string, IAssetStorage>();

  public AssetStorageCache(ILoggerFactory loggerFactory) {
    _logger = loggerFactory?.CreateLogger<AssetStorageCache>();
    _logger?.Debug()?.Invoke("");
  }

  public JsonElement GetParameterInformation(string asset, string path) {
    _logger?.Debug()?.Invoke(asset + " | " + path);
    if (!Items.TryGetValue(asset, out IAssetStorage? assetStorage)) {
      return default;
    }
    return assetStorage.GetParameterInformation(asset, path);
  }


  public bool HasFlag(string asset, string path, string flag) {
    _logger?.Debug()?.Invoke($"{asset} | {path} | {flag}");
    if (!Items.TryGetValue(asset, out var assetStorage)) {
      return false;
    }

    return assetStorage.HasFlag(asset, path, flag);
  }

  public bool SetParameter(string asset, ParameterInfo parameter) {
    _logger?.Debug()?.Invoke($"{asset} | {parameter}");
    if (!Items.TryGetValue(asset, out var assetStorage)) {
      return false;
    }

    // The asset name is passed on unchanged, so the storage's own asset check still applies.
    return assetStorage.SetParameter(asset, parameter);
  }
}
