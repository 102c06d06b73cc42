using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// The support execute command queue class to allow forwarding support for SupportManager.
/// </summary>
public class SupportExecuteCommandQueue : ISupportExecuteCommand
{
  #region Variables

  /// <summary>
  /// Provides the logger instance for this class.
  /// </summary>
  private ILogger? _logger;

  /// <summary>
  /// Provides a collection of hanlder instances this queue supports.
  /// </summary>
  private ISupportExecuteCommand[] _handlers = [];

  #endregion



  #region Constructor

  /// <summary>
  /// Support for queueing commands and forwarding to hanlders.
  /// </summary>
  /// <param name="loggerFactory">The logger factory.</param>
  public SupportExecuteCommandQueue(ILoggerFactory? loggerFactory)
  {
    _logger = loggerFactory?.CreateLogger<SupportExecuteCommandQueue>();
    _logger.Debug()?.Invoke("");
  }
  #endregion



  #region Methods

  /// <summary>
  /// Set the collection of handlers for this support instance.
  /// </summary>
  /// <param name="handlers">The handlers for this support instance.</param>
  public void SetHandlers(ISupportExecuteCommand[] handlers)
  {
    _logger.Debug()?.Invoke($"handlers = {handlers.Length}");
    // The array is stored by reference, so later changes to the caller's array change the routing
    // order.
    _handlers = handlers;
  }

  /// <summary>
  /// Remove hmthe handlers for this support instance.
  /// </summary>
  public void RemoveHandlers()
  {
    _logger.Debug()?.Invoke($"handlers = {_handlers.Length}");
    // After this call every command returns false until handlers are set again.
    _handlers = [];
  }

  /// <summary>
  /// Causes the support component to execute a specified command.
  /// </summary>
  /// <param name="asset">The affected asset.</param>
  /// <param name="command">The command to perform. The body provides the command-specific parameters.</param>
  /// <returns>
  /// True if the support component is able to handle this "asset" and false if the asset is
  /// not recognized by this support component (i.e. attempt to be handled by another support component).
  /// </returns>
  public bool ExecuteCommand(string asset, CommandInfo command)
  {
    _logger.Debug()?.Invoke($"{asset} command = {command}");

    // Handlers are tried in array order and the first one that returns true wins, so put more
    // specific handlers before general ones.
    foreach (var handler in _handlers)
    {
      if (handler.ExecuteCommand(asset, command)) return true;
    }

    // This is reached when there are no handlers or when every handler declined the asset.
    return false;
  }
  #endregion
}
