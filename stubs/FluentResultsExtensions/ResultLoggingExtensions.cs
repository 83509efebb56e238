// Stand-in for the maker's Velvodex.FluentResultsExtensions package, which is not served here:
// writes a result's reasons to a Serilog logger and hands the same result on, so that calls chain.
using FluentResults;
using Serilog;
using Serilog.Events;

namespace Velvodex.FluentResultsExtensions
{
    public static class ResultLoggingExtensions
    {
        public static T Log<T>(this T result, ILogger logger) where T : ResultBase => Write(result, logger, LogEventLevel.Error);

        public static T LogWarning<T>(this T result, ILogger logger) where T : ResultBase => Write(result, logger, LogEventLevel.Warning);

        public static T LogInformation<T>(this T result, ILogger logger) where T : ResultBase => Write(result, logger, LogEventLevel.Information);

        public static T LogVerbose<T>(this T result, ILogger logger) where T : ResultBase => Write(result, logger, LogEventLevel.Verbose);

        private static T Write<T>(T result, ILogger logger, LogEventLevel level) where T : ResultBase
        {
            foreach (var reason in result.Reasons)
            {
                logger.Write(level, "{Reason}", reason);
            }

            return result;
        }
    }
}
