namespace BelvoRia
{
    using System;
    using System.IO;
    using log4net;
    using log4net.Appender;

    /// <summary>
    /// Deletes the service's old log files: those of each file appender configured in log4net,
    /// rolled ones included, found beside the appender's current file.
    /// </summary>
    public class LogFileCleanupTask
    {
        private static readonly ILog logger = LogManager.GetLogger("BelvoRia");

        /// <summary>
        /// Deletes the log files last written before date; the current log is kept.
        /// </summary>
        public void CleanUp(DateTime date)
        {
            foreach (IAppender appender in LogManager.GetRepository().GetAppenders())
            {
                FileAppender fileAppender = appender as FileAppender;
                if (fileAppender == null || string.IsNullOrEmpty(fileAppender.File))
                {
                    continue;
                }

                string currentLog = Path.GetFullPath(fileAppender.File);
                DirectoryInfo logDir = new DirectoryInfo(Path.GetDirectoryName(currentLog));
                if (!logDir.Exists)
                {
                    continue;
                }

                // Rolled files keep the current file's name and add a suffix, e.g. "BelvoRia.log.1".
                foreach (FileInfo logFile in logDir.GetFiles(Path.GetFileName(currentLog) + "*"))
                {
                    if (logFile.FullName == currentLog || logFile.LastWriteTime >= date)
                    {
                        continue;
                    }

                    try
                    {
                        logFile.Delete();
                        logger.Info("Arquivo de log " + logFile.FullName + " apagado.");
                    }
                    catch (Exception e)
                    {
                        logger.Error("Não foi possível apagar o arquivo de log " + logFile.FullName + ". Erro: " + e.Message);
                    }
                }
            }
        }
    }
}
