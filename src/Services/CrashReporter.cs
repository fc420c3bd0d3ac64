using SharpRaven;
using SharpRaven.Data;
using System;

namespace Services
{
    /// <summary>
    /// Sends exceptions, with their Data and level, through the SharpRaven client set up by Init.
    /// </summary>
    public static class CrashReporter
    {
        private static RavenClient ravenClient = null;

        public static void Init(string dsn)
        {
            ravenClient = new RavenClient(dsn);
        }

        public static void Report(Exception ex, ErrorLevel level)
        {
            ReportIgnoreSettings(ex, level);
        }

        public static void ReportIgnoreSettings(Exception ex, ErrorLevel level)
        {
            ravenClient?.Capture(new SentryEvent(ex) { Level = level, Extra = ex.Data });
        }
    }
}
