using NLog;
using NLog.Config;
using NLog.Targets;
using Services.Interfaces;
using System.Collections.Generic;

namespace Services.Infrastructure
{
    public class LoggerNLog : ILog
    {
        /// <summary>
        /// One factory per file and level, since the service builds a logger on every use.
        /// </summary>
        private static readonly Dictionary<string, LogFactory> factories = new Dictionary<string, LogFactory>();

        private readonly Logger logger;

        /// <summary>
        /// Logs through NLog's own configuration.
        /// </summary>
        public LoggerNLog()
        {
            this.logger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Logs to filePath from level LogLevel.FromOrdinal(logType) up: 0 is Debug, 4 is Error.
        /// </summary>
        public LoggerNLog(string filePath, int logType, bool keepFileOpen, bool concurrentWrites)
        {
            var key = filePath + "|" + logType + "|" + keepFileOpen + "|" + concurrentWrites;
            lock (factories)
            {
                if (!factories.TryGetValue(key, out var factory))
                {
                    var config = new LoggingConfiguration();
                    var target = new FileTarget("file")
                    {
                        FileName = filePath,
                        KeepFileOpen = keepFileOpen,
                        ConcurrentWrites = concurrentWrites,
                        CreateDirs = true
                    };
                    config.AddRule(LogLevel.FromOrdinal(logType), LogLevel.Fatal, target);
                    factory = new LogFactory(config);
                    factories.Add(key, factory);
                }
                this.logger = factory.GetLogger("FennoLinUninstaller");
            }
        }

        public void Debug(string message)
        {
            this.logger.Debug(message);
        }
    }
}
