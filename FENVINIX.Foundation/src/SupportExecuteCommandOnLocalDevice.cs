using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// Support executing command for LocalDevice.
/// </summary>
public class SupportExecuteCommandOnLocalDevice : ISupportExecuteCommand
{
  #region Variables

  /// <summary>
  /// Provides the logger instance for this class.
  /// </summary>
  protected readonly ILogger? _logger;

  /// <summary>
  /// Provides the local device.
  /// </summary>
  protected readonly ILocalDevice _device;

  #endregion



  #region Constructor

  /// <summary>
  /// Support for LocalDevice for Execute Command.
  /// </summary>
  /// <param name="device">The local device instance.</param>
  /// <param name="loggerFactory">The logger factory.</param>
  public SupportExecuteCommandOnLocalDevice(ILocalDevice device, ILoggerFactory? loggerFactory)
  {
    // A null factory leaves the logger null; the logging calls then go through Debug() on a null
    // logger and the ?.Invoke skips them.
    _logger = loggerFactory?.CreateLogger<SupportExecuteCommandOnLocalDevice>();
    _logger.Debug()?.Invoke("");

    _device = device;
  }
  #endregion



  #region Methods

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

    // Only the exact, case-sensitive asset "$" is claimed here; any other asset returns false so
    // the next handler in a queue can try it.
    if (!string.Equals(asset, "$", StringComparison.Ordinal)) return false;

    // The command counts as handled even when no callback is set, because the method returns true
    // whether or not the callback is null.
    _device.ExecuteCommandCallback?.Invoke(command);
    return true;
  }
  #endregion
}
