// Replacement of the maker's library Telvovio.General: logging. The structured templates with named
// holes ({Name}) are handed on to NLog.
using System;
using System.Diagnostics;
using System.Globalization;
using NLog;

namespace Telvovio.General
{
    public interface IGLogger
    {
        void Trace(string message);
        void Trace(string template, params object[] args);
        void Debug(string message);
        void Debug(string template, params object[] args);
        void Debug(GLogString message);
        void Info(string message);
        void Info(string template, params object[] args);
        void Info(FormattableString message);
        void Warn(string message);
        void Warn(string template, params object[] args);
        void Error(string template, params object[] args);
        void Error(Exception exception, string template, params object[] args);
        void Error(bool notify, Exception exception, string message);
    }

    /// <summary>A text that is logged as it is.</summary>
    public sealed class GLogString
    {
        private readonly string text;

        private GLogString(string text)
        {
            this.text = text;
        }

        public static explicit operator GLogString(string text) => new GLogString(text);

        public override string ToString() => text;
    }

    public static class GLogManager
    {
        /// <summary>The logger named after the calling class; never throws.</summary>
        public static IGLogger CurrentClassLogger()
        {
            string name = "Telvovio";
            try
            {
                name = new StackFrame(1, false).GetMethod()?.DeclaringType?.FullName ?? name;
            }
            catch
            {
            }
            return new GNLogLogger(LogManager.GetLogger(name));
        }
    }

    internal sealed class GNLogLogger : IGLogger
    {
        private readonly Logger logger;

        internal GNLogLogger(Logger logger)
        {
            this.logger = logger;
        }

        public void Trace(string message) => logger.Trace(message);
        public void Trace(string template, params object[] args) => logger.Trace(template, args);
        public void Debug(string message) => logger.Debug(message);
        public void Debug(string template, params object[] args) => logger.Debug(template, args);
        public void Debug(GLogString message) => logger.Debug(message?.ToString());
        public void Info(string message) => logger.Info(message);
        public void Info(string template, params object[] args) => logger.Info(template, args);
        public void Info(FormattableString message) => logger.Info(message.ToString(CultureInfo.InvariantCulture));
        public void Warn(string message) => logger.Warn(message);
        public void Warn(string template, params object[] args) => logger.Warn(template, args);
        public void Error(string template, params object[] args) => logger.Error(template, args);
        public void Error(Exception exception, string template, params object[] args) => logger.Error(exception, template, args);
        public void Error(bool notify, Exception exception, string message) => logger.Error(exception, message);
    }
}
