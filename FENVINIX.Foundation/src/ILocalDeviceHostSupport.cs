using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation;

/// <summary>
/// Support and diagnostics functions offered by the device host.
/// </summary>
public interface ILocalDeviceHostSupport
{
    // eula
    void SetEula(bool accepted);
    
    // build configuration
    LocalDeviceHostDefinitions.BuildConfiguration BuildConfiguration { get; }

    // show system settings for machine local platform
    void ShowSystemSettings();
    
    // share the device host for support (application support, developer support, user testing, etc.)
    void ShareInternalsForSupport();
    
    // local logging settings
    Microsoft.Extensions.Logging.LogLevel GetLogLevel(string path);
    /// <summary>
    /// Takes path and level pairs so several paths can be set in one call.
    /// </summary>
    void SetLogLevel(IEnumerable<(string path, Microsoft.Extensions.Logging.LogLevel level)> level);

    // fetch anonymized info for a specific discovered device
    void FetchDiscoveredDevice(string id);
}
