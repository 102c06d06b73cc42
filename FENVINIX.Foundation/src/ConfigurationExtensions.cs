/*
 * Defines the configuration keys, built-in JSON defaults and file name for application settings,
 * plus helpers that load a JSON configuration and fetch keyed configurations from a service
 * provider. Typed properties on ConfigurationManager read network settings through GetPersistent
 * and GetVariant with fixed fallbacks, while SetEula writes acceptance state through
 * SetPersistent. The Path constants are slash-separated keys that match the nesting of the default
 * JSON documents.
 */
using System;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
    public static class ConfigurationExtensions
    {
        public const string PathEulaAccepted                = "Application/Eula/Accepted";
        public const string PathEulaTimestamp               = "Application/Eula/Timestamp";

        public const string PathApplicationPollInterval     = "Application/PollInterval";

        public const string PathNetworkMode                 = "Network/Mode";

        public const string NetworkModeNonRedundant         = "NonRedundant";
        public const string NetworkModeRedundant            = "Redundant";

        public const string PathNetworkRedundantPrimary     = "Network/Redundant/Primary";
        public const string PathNetworkRedundantSecondary   = "Network/Redundant/Secondary";

        public const string PathNetworkLockStepTimeout      = "Network/LockStepTimeout";
        
        public const string PathNetworkLazyTcpDisco         = "Network/LazyTcpDisco";

        public static string FileConfigApplication          = "config.application.json";

        /// <summary>
        /// Debug and release defaults differ only in Eula/Accepted (true here, false in release)
        /// and PollInterval (1000 versus 100); neither sets the Redundant primary or secondary
        /// entries.
        /// </summary>
        public static string DefaultsDebug = @"{
    ""Application"": {
        ""Eula"": {
            ""Accepted"": true,
            ""Timestamp"": null
        },
        ""PollInterval"": 1000
    },

    ""Network"": {
        ""Mode"": ""NonRedundant"",
        ""LockStepTimeout"": 60000,
        ""LazyTcpDisco"": false
    }
}";

        public static string DefaultsRelease = @"{
    ""Application"": {
        ""Eula"": {
            ""Accepted"": false,
            ""Timestamp"": null
        },
        ""PollInterval"": 100
    },

    ""Network"": {
        ""Mode"": ""NonRedundant"",
        ""LockStepTimeout"": 60000,
        ""LazyTcpDisco"": false
    }
}";

        public static string ConfigurationLogging           = "Configuration.Logging";
        public static string ConfigurationApplication       = "Configuration.Application";

        /// <summary>
        /// The file is required and not watched for changes, so a missing file fails when Build
        /// runs, and later edits are not seen unless the returned root is reloaded.
        /// </summary>
        public static IConfiguration                Load(string path)
        {
            var builder                     = new ConfigurationBuilder();

            builder.AddJsonFile(path, false, false);

            return builder.Build();
        }

        public static IConfiguration                GetLogging(this IServiceProvider? serviceProvider)
        {
            return serviceProvider?.GetKeyedService<IConfiguration>(ConfigurationLogging);
        }

        public static IConfiguration                GetApplication(IServiceProvider? serviceProvider)
        {
            return serviceProvider?.GetKeyedService<IConfiguration>(ConfigurationApplication);
        }

        /// <summary>
        /// Does nothing when the logging configuration is absent or is not an IConfigurationRoot,
        /// since only a root can be reloaded.
        /// </summary>
        public static void                          ReloadLogging(this IServiceProvider? serviceProvider)
        {
            (GetLogging(serviceProvider) as IConfigurationRoot)?.Reload();
        }

        /// <summary>
        /// Writes the flag before the timestamp; the timestamp is taken in UTC at call time whether
        /// the EULA is being accepted or withdrawn.
        /// </summary>
        public static void SetEula(this ConfigurationManager configurationManager, bool accepted, ILogger? logger)
        {
            logger.Debug()?.Invoke($"accepted = {accepted}");

            configurationManager.SetPersistent(PathEulaAccepted     , accepted);
            configurationManager.SetPersistent(PathEulaTimestamp    , DateTimeOffset.UtcNow);
        }

        extension(ConfigurationManager configurationManager)
        {
            // Returns 0 when the key is missing, is not a JSON number, or equals
            // JsonExtensions.ValueZero; any other number is clamped to 5000..60000, so 1000 reads
            // as 5000 and 120000 as 60000.
            public UInt32 LockStepTimeout
            {
                get
                {
                    var nodeTimeout             = configurationManager.GetPersistent(PathNetworkLockStepTimeout);
                    var typedTimeout            = nodeTimeout as JsonValue;

                    if (typedTimeout is not { } ||
                        typedTimeout.GetValueKind() != System.Text.Json.JsonValueKind.Number ||
                        JsonNode.DeepEquals(typedTimeout, JsonExtensions.ValueZero))
                    {
                        return 0;
                    }

                    return Math.Clamp((UInt32)typedTimeout, 5 * 1000, 1000 * 60);
                }
            }

            // Passes NonRedundant as the GetVariant fallback; both flags below compare ordinally
            // and case-sensitively, so a stored value such as "redundant" makes both IsNetworkMode
            // properties false.
            public string NetworkMode
            {
                get
                {
                    return configurationManager.GetPersistent(PathNetworkMode).GetVariant(NetworkModeNonRedundant);
                }
            }

            public bool IsNetworkModeNonRedundant
            {
                get
                {
                    return string.Equals(configurationManager.NetworkMode, NetworkModeNonRedundant);
                }
            }

            public bool IsNetworkModeRedundant
            {
                get
                {
                    return string.Equals(configurationManager.NetworkMode, NetworkModeRedundant);
                }
            }

            // Primary and secondary pass string.Empty as the GetVariant fallback, and the defaults
            // above leave both keys unset.
            public string RedundantPrimary
            {
                get
                {
                    return configurationManager.GetPersistent(PathNetworkRedundantPrimary).GetVariant(string.Empty);
                }
            }

            public string RedundantSecondary
            {
                get
                {
                    return configurationManager.GetPersistent(PathNetworkRedundantSecondary).GetVariant(string.Empty);
                }
            }
        }
    }
}
