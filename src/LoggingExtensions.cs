using Microsoft.Extensions.Logging;

namespace Evritra.Voice.ActionEngine
{
    /// <summary>
    /// Logging in the form logger.LogX(className, methodName, message[, args]), written as
    /// "className.methodName: message".
    /// </summary>
    public static class LoggingExtensions
    {
        public static void LogDebug(this ILogger logger, string className, string methodName, string message, params object[] args)
        {
            Log(logger, LogLevel.Debug, className, methodName, message, args);
        }

        public static void LogInformation(this ILogger logger, string className, string methodName, string message, params object[] args)
        {
            Log(logger, LogLevel.Information, className, methodName, message, args);
        }

        public static void LogWarning(this ILogger logger, string className, string methodName, string message, params object[] args)
        {
            Log(logger, LogLevel.Warning, className, methodName, message, args);
        }

        public static void LogError(this ILogger logger, string className, string methodName, string message, params object[] args)
        {
            Log(logger, LogLevel.Error, className, methodName, message, args);
        }

        private static void Log(ILogger logger, LogLevel level, string className, string methodName, string message, object[] args)
        {
            string text = args == null || args.Length == 0 ? message : string.Format(message, args);
            logger.Log(level, default(EventId), $"{className}.{methodName}: {text}", null, (state, exception) => state);
        }
    }
}
