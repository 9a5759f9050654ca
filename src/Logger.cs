/*
 * Configures log4net in code so each service writes one size-rolled log file, filtered at a
 * configured level.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    using System.IO;
    using log4net.Appender;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;

    public class Logger
    {
        public static void Setup(string logFilesRootDirectory, string serviceName, string level)
        {
            var logFileName = string.Format("{0}.log", serviceName);
            // For root "logs" and service "Mail" this gives logs/Mail/Mail.log, so each service
            // gets its own folder.
            var logFilePath = Path.Combine(logFilesRootDirectory, serviceName, logFileName);

            var hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            // Clearing the root's appenders first means a second call replaces the file output
            // instead of writing every line twice.
            hierarchy.Root.RemoveAllAppenders();

            var layout = new PatternLayout();
            layout.ConversionPattern = "%date [%thread] %level %logger - %message%newline";
            layout.ActivateOptions();

            var roller = new RollingFileAppender();
            // MinimalLock opens the file only while writing, so other processes can read or share
            // it between writes.
            roller.LockingModel = new FileAppender.MinimalLock();
            roller.AppendToFile = true;
            roller.File = logFilePath;
            roller.Layout = layout;
            // Rolls at 20MB and keeps seven backups, so disk use stays near 160MB across eight
            // files.
            roller.MaxSizeRollBackups = 7;
            roller.MaximumFileSize = "20MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ActivateOptions();

            // The same level-map lookup sets both the appender threshold and the root level, so
            // the name must be one log4net knows, such as DEBUG or INFO.
            roller.Threshold = hierarchy.LevelMap[level];

            hierarchy.Root.AddAppender(roller);

            hierarchy.Root.Level = hierarchy.LevelMap[level];
            hierarchy.Configured = true;
            return;
        }
    }
}
