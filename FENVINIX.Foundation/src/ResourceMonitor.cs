/*
 * Logs process resource figures through the given logger on a timer. Initialize swaps any existing
 * timer for one that fires at once and then every minute, and Uninitialize disposes it.
 */
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

public partial class ResourceMonitor
{
    public ResourceMonitor(ILogger logger)
    {
        _logger = logger;
        _logger.Debug()?.Invoke("ResourceMonitor..ctor");        
    }
        
    public void Initialize()
    {
        _logger.Debug()?.Invoke("ResourceMonitor.Initialize");

        // Tears down any previous timer first, so calling Initialize twice leaves only one timer
        // running.
        Uninitialize();
            
        try
        {
            // No timer is created when Debug() yields null, since every line Log writes goes
            // through Debug().
            if (_logger.Debug() is not null)
            {
                _timer = new Timer(state => { Log(); }, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));   
            }
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"ResourceMonitor.Initialize >> exception = {e.Message}");
            // Disposes a timer that may already have been created before the failure.
            Uninitialize();
        }
    }

    public void Uninitialize()
    {
        _logger.Debug()?.Invoke("ResourceMonitor.Uninitialize");

        try
        {
            _timer?.Dispose();
            _timer = null;
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"ResourceMonitor.Uninitialize >> exception = {e.Message}");
        }
    }

    /// <summary>
    /// Logs the process's memory, processor time, threads and handles.
    /// </summary>
    void Log()
    {
        try
        {
            // The Process object is disposed after each tick. GC.GetTotalMemory(false) reads
            // managed memory without forcing a collection.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            _logger.Debug()?.Invoke($"ResourceMonitor >> working set = {process.WorkingSet64} private = {process.PrivateMemorySize64} managed = {GC.GetTotalMemory(false)} processor time = {process.TotalProcessorTime} threads = {process.Threads.Count} handles = {process.HandleCount}");
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"ResourceMonitor.Log >> exception = {e.Message}");
        }
    }

    readonly ILogger _logger;
    
    Timer? _timer;
}
