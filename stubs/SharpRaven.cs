/*
 * Stand-in for the SharpRaven crash-report client, which no registry here serves. Only the members
 * the service calls. Capture writes the event to standard error instead of sending it to the
 * crash-report server; it never connects anywhere.
 */
using SharpRaven.Data;
using System;
using System.Collections;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Error
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public ErrorLevel Level { get; set; }

        public IDictionary Extra { get; set; }
    }
}

namespace SharpRaven
{
    public class RavenClient
    {
        public RavenClient(string dsn)
        {
            Dsn = dsn;
        }

        public string Dsn { get; }

        public string Capture(SentryEvent sentryEvent)
        {
            Console.Error.WriteLine("[" + sentryEvent.Level + "] " + sentryEvent.Exception.Message);
            if (sentryEvent.Extra != null)
            {
                foreach (DictionaryEntry entry in sentryEvent.Extra)
                {
                    Console.Error.WriteLine(entry.Key + ": " + entry.Value);
                }
            }
            Console.Error.WriteLine(sentryEvent.Exception.StackTrace);
            return null;
        }
    }
}
