/*
 * Checks how two logging adapters put records into NLog. CppLogManager loggers take a format
 * string with arguments, and NLogFactory loggers follow the Microsoft.Extensions.Logging
 * interface. Each test first calls Configure, which swaps NLog's global configuration for one
 * whose MemoryTarget holds the rendered lines, so the tests share that global state. The test then
 * compares the captured strings with the expected level names, logger names, messages and
 * exception texts.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Netlimiter;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace NLSvc.Tests
{
    public class LoggingTests
    {
        private static readonly Exception Boom = new InvalidOperationException("boom");

        /// <summary>
        /// Each line is rendered as level|logger|message|exception message; without an exception
        /// the last field is empty, so the line ends in "|". The rule keeps only levels from
        /// minLevel up to Fatal.
        /// </summary>
        private static MemoryTarget Configure(NLog.LogLevel minLevel)
        {
            var target = new MemoryTarget { Layout = "${level}|${logger}|${message}|${exception:format=message}" };
            var config = new LoggingConfiguration();
            config.AddRule(minLevel, NLog.LogLevel.Fatal, target);
            NLog.LogManager.Configuration = config;
            return target;
        }

        [Fact]
        public void CppLogger_writes_each_level_at_its_NLog_level_with_args_and_exception()
        {
            var target = Configure(NLog.LogLevel.Trace);
            var logger = new CppLogManager().GetLogger("Core");

            logger.LogTrace("a {0}", 1); logger.LogTrace(Boom, "b {0}", 2);
            logger.LogDebug("a {0}", 1); logger.LogDebug(Boom, "b {0}", 2);
            logger.LogInformation("a {0}", 1); logger.LogInformation(Boom, "b {0}", 2);
            logger.LogWarning("a {0}", 1); logger.LogWarning(Boom, "b {0}", 2);
            logger.LogError("a {0}", 1); logger.LogError(Boom, "b {0}", 2);
            logger.LogCritical("a {0}", 1); logger.LogCritical(Boom, "b {0}", 2);

            // This gives six levels with two lines each, in call order. For example, Trace yields
            // "Trace|Core|a 1|" and then "Trace|Core|b 2|boom". Information, Warning and Critical
            // must arrive as NLog's Info, Warn and Fatal.
            var expected = new[] { "Trace", "Debug", "Info", "Warn", "Error", "Fatal" }
                .SelectMany(level => new[] { level + "|Core|a 1|", level + "|Core|b 2|boom" });
            Assert.Equal(expected, target.Logs);
        }

        [Fact]
        public void NLogFactory_logger_maps_renamed_and_unknown_levels_and_passes_the_exception_apart()
        {
            var target = Configure(NLog.LogLevel.Debug);
            var logger = new NLogFactory().CreateLogger("Engine");

            // Warning must become Warn and Critical must become Fatal, while the undefined value
            // 42 must fall back to Debug. The formatter's result is the message, and the exception
            // shows up only in the last field.
            logger.Log(LogLevel.Warning, default(EventId), "w", Boom, (state, ex) => state + " text");
            logger.Log(LogLevel.Critical, default(EventId), "c", null, (state, ex) => state + " text");
            logger.Log((LogLevel)42, default(EventId), "x", null, (state, ex) => state + " text");

            Assert.Equal(new[] { "Warn|Engine|w text|boom", "Fatal|Engine|c text|", "Debug|Engine|x text|" }, target.Logs);
        }

        [Fact]
        public void NLogFactory_logger_skips_levels_below_the_minimum_and_None()
        {
            var target = Configure(NLog.LogLevel.Info);
            var logger = new NLogFactory().CreateLogger("Engine");
            var formatted = false;

            // With the minimum at Info, Debug reports disabled. Log must then return before
            // calling the formatter, so formatted stays false and nothing is captured.
            Assert.False(logger.IsEnabled(LogLevel.Debug));
            logger.Log(LogLevel.Debug, default(EventId), "d", null, (state, ex) => { formatted = true; return state; });
            Assert.False(formatted);
            Assert.Empty(target.Logs);

            // Even with every NLog level enabled, LogLevel.None must still report disabled.
            Configure(NLog.LogLevel.Trace);
            Assert.False(logger.IsEnabled(LogLevel.None));
        }
    }
}
