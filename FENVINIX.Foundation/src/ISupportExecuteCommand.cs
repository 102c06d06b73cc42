namespace FENVINIX.Foundation;

/// <summary>
/// Extension-like support to handle executing commands.
/// </summary>
public interface ISupportExecuteCommand
{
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
  bool ExecuteCommand(string asset, CommandInfo command);
  #endregion
}
