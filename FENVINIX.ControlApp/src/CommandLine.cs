/*
 * Parses the process command line once, in the static constructor on first use and on Windows
 * only, and exposes the -WorkingDirectory value.
 */
using System.CommandLine;

namespace FENVINIX.ControlApp;

public static class CommandLine
{
    static CommandLine()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        
        var root = new RootCommand();
        // Any arguments other than -WorkingDirectory are ignored rather than failing the parse.
        root.TreatUnmatchedTokensAsErrors = false;
        
        var optionWorkingDirectory = new Option<string>("-WorkingDirectory");
        root.Add(optionWorkingDirectory);
        
        root.SetAction(parseResult =>
        {
            WorkingDirectory = parseResult.GetValue(optionWorkingDirectory);
        });
        
        root.Parse(Environment.CommandLine).Invoke();
    }
    
    /// <summary>
    /// Stays null on non-Windows platforms.
    /// </summary>
    public static string WorkingDirectory { get; private set; }
}
