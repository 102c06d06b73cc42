namespace FENVINIX.Foundation;

public interface ISupportExecuteCommand
{
    /// <summary>
    /// Returns false when the command was not executed for this asset.
    /// </summary>
    bool ExecuteCommand(string asset, CommandInfo command);
}
