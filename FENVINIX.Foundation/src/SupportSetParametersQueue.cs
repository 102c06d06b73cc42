using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// The support set parameter queue class to allow forwarding support for SupportManager.
/// </summary>
public class SupportSetParametersQueue : ISupportSetParameters
{
  #region Variables

  /// <summary>
  /// Provides the logger instance for this class.
  /// </summary>
  private ILogger? _logger;

  /// <summary>
  /// Provides a collection of hanlder instances this queue supports.
  /// </summary>
  private ISupportSetParameters[] _handlers = [];

  #endregion



  #region Constructor

  /// <summary>
  /// Support for queueing commands and forwarding to hanlders.
  /// </summary>
  /// <param name="loggerFactory">The logger factory.</param>
  public SupportSetParametersQueue(ILoggerFactory? loggerFactory)
  {
    _logger = loggerFactory?.CreateLogger<SupportSetParametersQueue>();
    _logger.Debug()?.Invoke("");
  }
  #endregion



  #region Methods

  /// <summary>
  /// Set the collection of handlers for this support instance.
  /// </summary>
  /// <param name="handlers">The handlers for this support instance.</param>
  public void SetHandlers(ISupportSetParameters[] handlers)
  {
    _logger.Debug()?.Invoke($"handlers = {handlers.Length}");
    // The array is kept by reference; replacing it during a call does not affect the loop that is
    // already running.
    _handlers = handlers;
  }

  /// <summary>
  /// Remove hmthe handlers for this support instance.
  /// </summary>
  public void RemoveHandlers()
  {
    _logger.Debug()?.Invoke("");
    _handlers = [];
  }

  /// <summary>
  /// Causes the support component to set an item in the stored list of parameters.
  /// </summary>
  /// <param name="asset">The affected asset.</param>
  /// <param name="parameter">The parameter to set the body value for.</param>
  /// <returns>
  /// True if the support component is able to handle this "asset" and false if the asset is
  /// not recognized by this support component (i.e. attempt to be handled by another support component).
  /// </returns>
  public bool SetParameter(string asset, ParameterInfo parameter)
  {
    _logger.Debug()?.Invoke($"asset = {asset} parameter = {parameter}");

    // The first handler that accepts the write ends routing, so no later handler ever sees that
    // parameter.
    foreach (var handler in _handlers)
    {
      if (handler.SetParameter(asset, parameter)) return true;
    }

    // This is returned when no handler accepted the asset, including when the handler list is
    // empty.
    return false;
  }
  #endregion
}
