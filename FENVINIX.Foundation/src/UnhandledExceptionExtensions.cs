/*
 * Routes unhandled exceptions of the current AppDomain to a single static logger, writing the
 * message and stack trace at critical level.
 */
namespace FENVINIX.Foundation;

using System;
using Microsoft.Extensions.Logging;

public static class UnhandledExceptionExtensions
{
  private static ILogger? _logger = null;

  public static void Initialize(ILogger logger)
  {
    _logger = logger;
    _logger.Debug()?.Invoke("UnhandledExceptionExtensions.Initialize");
    // Removing before adding keeps one subscription when Initialize runs more than once. The
    // latest logger is used.
    AppDomain.CurrentDomain.UnhandledException -= LogUnhandledException;
    AppDomain.CurrentDomain.UnhandledException += LogUnhandledException;
  }

  private static void LogUnhandledException(object sender, UnhandledExceptionEventArgs args)
  {
    _logger?.Critical()?.Invoke($"Unhandled Exception = {(args.ExceptionObject as Exception)?.Message} IsTerminating = {args.IsTerminating}");
    _logger?.Critical()?.Invoke("Stack = " + (args.ExceptionObject as Exception)?.StackTrace);
  }
}
