/*
 * Static setters for the native library's logging: a level, and an optional sink that receives
 * each native log message as raw bytes.
 */
using FENVINIX.Foundation;

namespace FENVINIX.HControl;

public static class Logger
{
    public static LogLevel Level
    {
        set
        {
            // The level is passed as its underlying number, and a nonzero native result throws.
            var result = Wrappers.Interop.logger_set_level((uint)value);
            if (result != 0)
            {
                throw new Exception($"HControl interoperability error : {result}");
            }
        }
    }

    private static Wrappers.Interop.StringInDelegate _log;
        
    public static unsafe Action<ReadOnlySpan<byte>> WriteToExternal
    {
        set
        {
            // Null unregisters the sink; otherwise the wrapper stays in the static field while
            // native code holds it.
            _log = value == null
                ? null
                : (data, length) => value(new ReadOnlySpan<byte>(data, (int)length));

            var result = Wrappers.Interop.logger_set_write_external(_log);
            if (result != 0)
            {
                throw new Exception($"HControl interoperability error : {result}");
            }
        }
    }
}
