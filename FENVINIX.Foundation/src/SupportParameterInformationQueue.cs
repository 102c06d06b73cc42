using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// The support parameter information queue class to allow forwarding support for SupportManager.
/// </summary>
public class SupportParameterInformationQueue : ISupportParameterInformation
{
  #region Variables

  /// <summary>
  /// Provides the logger instance for this class.
  /// </summary>
  private ILogger? _logger;

  /// <summary>
  /// Provides a collection of hanlder instances this queue supports.
  /// </summary>
  private ISupportParameterInformation[] _handlers = [];

  #endregion



  #region Constructor

  /// <summary>
  /// Support for queueing commands and forwarding to hanlders.
  /// </summary>
  /// <param name="loggerFactory">The logger factory.</param>
  public SupportParameterInformationQueue(ILoggerFactory? loggerFactory)
  {
    _logger = loggerFactory?.CreateLogger<SupportParameterInformationQueue>();
    _logger.Debug()?.Invoke("");
  }
  #endregion



  #region Methods

  /// <summary>
  /// Set the collection of handlers for this support instance.
  /// </summary>
  /// <param name="handlers">The handlers for this support instance.</param>
  public void SetHandlers(ISupportParameterInformation[] handlers)
  {
    _logger.Debug()?.Invoke($"handlers = {handlers.Length}");
    // Handler order decides which information source answers first for an asset and path that
    // several handlers can serve.
    _handlers = handlers;
  }

  /// <summary>
  /// Remove hmthe handlers for this support instance.
  /// </summary>
  public void RemoveHandlers()
  {
    _logger.Debug()?.Invoke("handlers = {handlers.Length}");
    _handlers = [];
  }

  /// <summary>
  /// Causes the support component to retrieve the parameter information.
  /// </summary>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <returns>
  /// The content of the body.data or an invalid Element if key not present.
  /// </returns>
  public JsonElement GetParameterInformation(string asset, string path)
  {
    _logger.Debug()?.Invoke(asset + " | " + path);

    // The first handler whose result is not Undefined wins; a JSON null or an empty object still
    // counts as an answer and stops the search.
    foreach (var handler in _handlers)
    {
      var result = handler.GetParameterInformation(asset, path);
      if (result.ValueKind != JsonValueKind.Undefined) return result;
    }

    // A default JsonElement has ValueKind Undefined, which is what callers test to see that no
    // handler knew the asset and path.
    return default;
  }

  /// <summary>
  /// Causes the support component to retrieve the parameter information.
  /// </summary>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="flag">The flag to check for.</param>
  /// <returns>
  /// The cotnent of the body.data or an invalid Element if key not present.
  /// </returns>
  public bool HasFlag(string asset, string path, string flag)
  {
    _logger.Debug()?.Invoke($"{asset} | {path} flag = {flag}");

    // The answer is true if any handler reports the flag; a false from one handler does not stop
    // the later ones from being asked.
    foreach (var handler in _handlers)
    {
      if (handler.HasFlag(asset, path, flag)) return true;
    }

    return false;
  }
  #endregion
}
