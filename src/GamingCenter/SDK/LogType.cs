/*
 * Logging levels, numbered from Off (0) up to Verbose (6).
 */
namespace GamingCenter.SDK
{
    public enum LogType
    {
        Off,
        Critical,
        Error,
        Warning,
        Information,
        Debug,
        Verbose
    }
}
