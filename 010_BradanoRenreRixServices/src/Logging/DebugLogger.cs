/*
 * Implements Splat's ILogger so that it does nothing. Level always reads Debug and its setter
 * ignores the value. Every Write overload discards its arguments, so nothing logged through this
 * class is recorded anywhere.
 */
using System;
using System.ComponentModel;

using Splat;

namespace Bradano.RenreRix.Services.Logging
{
    public class DebugLogger : ILogger
    {
        public LogLevel Level { get => LogLevel.Debug; set { } }

        public void Write(string message, LogLevel logLevel)
        {
        }

        public void Write(Exception exception, [Localizable(false)] string message, LogLevel logLevel)
        {
        }

        public void Write([Localizable(false)] string message, [Localizable(false)] Type type, LogLevel logLevel)
        {
        }

        public void Write(Exception exception, [Localizable(false)] string message, [Localizable(false)] Type type, LogLevel logLevel)
        {
        }
    }
}
