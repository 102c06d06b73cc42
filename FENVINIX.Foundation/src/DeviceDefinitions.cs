/*
 * Collects shared device constants: a local-device moniker, two HTTP control ports, the
 * subscription poll interval in milliseconds, enums for discovery mode, network state and TLS
 * level, device state strings, and discovery timing settings. Each timing setting has a Min, a Max
 * and a Default.
 */
namespace FENVINIX.Foundation;

public static class DeviceDefinitions
{
    public const string LocalDeviceMoniker = "$";
    
    // http control and api ports
    public const int HControlPort = 4197;
    public const int HControlPortAlt = 4198;

    // subscription poll interval in milliseconds
    public const int PollInterval = 100;

    // discovery mode bits
    public enum Mode
    {
        /// <summary>
        /// The values run 0 to 2 rather than being separate powers of two. Device is zero and so is
        /// the default.
        /// </summary>
        Device      = 0,
        Controller  = 1,
        Router      = 2
    };

    // discovery state values
    public enum NetworkState : byte
    {
        /// <summary>
        /// The byte backing keeps each state to one byte. Undefined is zero, which is the value of
        /// an unset field.
        /// </summary>
        Undefined    = 0,
        New          = 1,
        DiscoUpdate  = 2,
        Connected    = 3,
        Download     = 4,
        Disconnected = 5,
        Lost         = 6,
        Unresponsive = 7,
        Connecting   = 8
    };
    
    public enum TlsLevel
    {
        /// <summary>
        /// The levels are numbered 0 to 3 in the declared order, and None is the default.
        /// </summary>
        None    = 0,
        Basic   = 1,
        Auth    = 2,
        Verify  = 3
    }
    
    // device state strings
    public static class State
    {
        public const string Starting = "Starting";
        public const string Loading = "Loading";
        public const string Running = "Running";
        public const string Storing = "Storing";
        public const string Recalling = "Recalling";
        public const string Updating = "Updating";
        public const string Processing = "Processing";
        public const string Rebooting = "Rebooting";
        public const string Alarm = "Alarm";
        public const string Idle = "Idle";
        public const string Synchronizing = "Synchronizing";
    }

    // base discovery parameters
    public static class Discovery
    {
        public const uint LockStepTimeoutMin        = 5000;
        public const uint LockStepTimeoutMax        = 60000;
        public const uint LockStepTimeoutDefault    = 0;
        /// <summary>
        /// For example, the UDP interval defaults to 20000, inside its range of 2000 to 60000.
        /// </summary>
        public const uint IntervalUdpMin            = 2000;
        public const uint IntervalUdpMax            = 60000;
        public const uint IntervalUdpDefault        = 20000;
        public const uint IntervalTcpMin            = 1000;
        public const uint IntervalTcpMax            = 60000;
        public const uint IntervalTcpDefault        = 10000;
        public const uint ReplyTimeoutMin           = 1000;
        public const uint ReplyTimeoutMax           = 60000;
        public const uint ReplyTimeoutDefault       = 0;
    }
}
