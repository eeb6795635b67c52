/*
 * Adds ILogger overloads that put a job's name and id, or a scene id and method name, after the
 * message as named template values, so these log lines share one format and can be filtered by
 * those fields.
 */
using HydraShared.Entities;
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    /// <summary>
    /// The product's log calls with a job or a scene and method
    /// </summary>
    public static class ILoggerExtensions
    {
        public static void LogInformation(this ILogger logger, string message, Job job)
        {
            // A null job still logs, with null for both the job name and the job id.
            logger.Log(LogLevel.Information, "{Message} (job {JobName} {JobId})", message, job?.Name, job?.Id);
        }

        public static void LogError(this ILogger logger, Exception exception, string message, Job job)
        {
            logger.Log(LogLevel.Error, exception, "{Message} (job {JobName} {JobId})", message, job?.Name, job?.Id);
        }

        public static void LogError(this ILogger logger, Exception exception, string message, Guid scene, string method)
        {
            logger.Log(LogLevel.Error, exception, "{Message} (scene {Scene}, {Method})", message, scene, method);
        }
    }
}
