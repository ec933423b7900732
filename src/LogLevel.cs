/*
 * Declares five log levels, implicitly numbered 0 to 4 in declaration order.
 */
namespace MoriaModLauncher
{
    public enum LogLevel
    {
        Info,
        Ok,
        Warn,
        Error,
        Detail
    }
}
