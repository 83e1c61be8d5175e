// Stand-in for the maker's Evvofen.ObvoRa.Logging.Logger (not served): the call forms the parts use,
// handed on to Serilog with a console sink.
using System;
using Serilog;

namespace Evvofen.ObvoRa.Logging
{
    public static class Logger
    {
        private static readonly ILogger Sink = new LoggerConfiguration().WriteTo.Console().CreateLogger();

        public static object[] LogParams(params object[] values) => values;

        public static void Verbose(string template, params object[] values) => Sink.Verbose(template, values);
        public static void Debug(string template, params object[] values) => Sink.Debug(template, values);
        public static void Info(string template, params object[] values) => Sink.Information(template, values);
        public static void LogInformation(string template, params object[] values) => Sink.Information(template, values);
        public static void Warning(string template, params object[] values) => Sink.Warning(template, values);

        public static void VerboseFormat(string template, params object[] values) => Sink.Verbose(template, values);
        public static void DebugFormat(string template, params object[] values) => Sink.Debug(template, values);
        public static void ErrorFormat(string template, params object[] values) => Sink.Error(template, values);
        public static void ErrorFormat(Exception exception, string template, params object[] values) => Sink.Error(exception, template, values);

        public static void Error(Exception exception) => Sink.Error(exception, exception.Message);
        public static void Error(Exception exception, string template, params object[] values) => Sink.Error(exception, template, values);

        public static void Error(Exception exception, string message, string filePath, string member, int lineNumber) =>
            Sink.Error(exception, "{Message} ({Member} in {FilePath}:{LineNumber})", message, member, filePath, lineNumber);

        public static void Exception(Exception exception) => Sink.Error(exception, exception.Message);

        public static void Log(this Exception exception) => Sink.Error(exception, exception.Message);
    }
}
