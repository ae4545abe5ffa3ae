/*
 * Log levels, Verbose through Critical; BgLoggingHelper.Log writes the level's name in brackets.
 */
namespace MIRIVO.Cross.Logging
{
    public enum LoggingLevel
    {
        Verbose,
        Debug,
        Info,
        Normal,
        Warning,
        Error,
        Critical
    }
}
