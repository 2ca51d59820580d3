/*
 * Sets up log4net in code, without a configuration file, and exposes one shared logger whose
 * messages go to a file that rolls over by size.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace DrateZa
{
    /// <summary>
    /// The program's one logger. On first use it sends everything to a rolling log file in the
    /// logs folder of LocalApplicationData\MeldeVex\JalvaTor, beside the licence and translations.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Initialised on first use of Log, so configure runs a single time per process.
        /// </summary>
        public static readonly ILog log = configure();

        private static ILog configure()
        {
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeVex", "JalvaTor", "logs");
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            // Rolls at 10MB and keeps five backups, so at most six files, about 60MB, stay on
            // disk.
            RollingFileAppender appender = new RollingFileAppender
            {
                File = Path.Combine(logFolder, "JalvaTor.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "10MB",
                Layout = layout
            };
            appender.ActivateOptions();
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Log).Assembly);
            hierarchy.Root.AddAppender(appender);
            // Info threshold: Debug messages are dropped, while Info, Warn, Error and Fatal are
            // written.
            hierarchy.Root.Level = log4net.Core.Level.Info;
            hierarchy.Configured = true;
            return LogManager.GetLogger(typeof(Log));
        }
    }
}
