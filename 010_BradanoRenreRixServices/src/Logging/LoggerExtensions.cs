/*
 * Formats log lines as pipe-separated text for Splat's ILogger. Every overload ends in the base
 * formatter, which adds the prefix, level, timestamp and thread. The other overloads first prepend
 * the type's full name, or the exception's type name and message. The logger argument is never
 * read.
 */
using System;
using System.Globalization;

using Splat;

namespace Bradano.RenreRix.Services.Logging
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Builds "RenreRix|LEVEL|timestamp|Thread n|message" with an invariant round-trip
        /// timestamp.
        /// </summary>
        public static string FormatMessage(this ILogger logger, string message, LogLevel logLevel)
        {
            var upperCaseLogLevel = logLevel.ToString().ToUpperInvariant();
            // The "o" format gives a round-trip ISO 8601 timestamp with its offset, and the
            // invariant culture keeps it the same across locales.
            var timestamp = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
            var threadTag = string.Format("Thread {0}", Environment.CurrentManagedThreadId);
            return "RenreRix|" + upperCaseLogLevel + "|" + timestamp + "|" + threadTag + "|" + message;
        }

        public static string FormatMessage(this ILogger logger, string message, Type type, LogLevel logLevel)
        {
            // For example, type Foo.Bar with message "hi" produces "RenreRix|INFO|…|Thread
            // 5|Foo.Bar|hi".
            return logger.FormatMessage(type.FullName + "|" + message, logLevel);
        }

        public static string FormatMessage(this ILogger logger, Exception exception, string message, LogLevel logLevel)
        {
            string name;
            string msg;
            // For an AggregateException, flattening it and then taking the base exception reports
            // the innermost cause's type and message instead of the wrapper's.
            if (exception is AggregateException aggregateException)
            {
                name = aggregateException.Flatten().GetBaseException().GetType().Name;
                msg = aggregateException.Flatten().GetBaseException().Message;
            }
            else
            {
                name = exception.GetType().Name;
                msg = exception.Message;
            }
            return logger.FormatMessage("Exception|" + name + "|" + msg + "|" + message, logLevel);
        }

        public static string FormatMessage(this ILogger logger, Exception exception, string message, Type type, LogLevel logLevel)
        {
            // The type name lands after the exception segment, giving
            // "…|Exception|Name|msg|Full.Type|message".
            return logger.FormatMessage(exception, type.FullName + "|" + message, logLevel);
        }
    }
}
