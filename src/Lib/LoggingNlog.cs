using System;
using NLog;

namespace MessageNotificationRelayService.Lib
{
    /// <summary>
    /// ILogging over NLog: the file target comes from NLog.config beside the program.
    /// </summary>
    public class LoggingNlog : ILogging
    {
        private static readonly Logger NlogLogger = LogManager.GetLogger("MessageNotificationRelayService");

        /// <summary>
        /// Colour and text are set in separate calls, so lines from several worker tasks are written
        /// to the console one at a time.
        /// </summary>
        private static readonly object ConsoleLock = new object();

        public bool DebugMode { get; set; }

        public void Info(string pText, bool pAddDateTime = true, bool pWriteToConsole = true, ConsoleColor pColor = ConsoleColor.Gray)
        {
            WriteLine(LogLevel.Info, pText, pAddDateTime, pWriteToConsole, pColor);
        }

        public void Debug(string pText, bool pAddDateTime = true)
        {
            if (DebugMode)
            {
                WriteLine(LogLevel.Debug, pText, pAddDateTime, false, ConsoleColor.Gray);
            }
        }

        public void Warn(string pText)
        {
            WriteLine(LogLevel.Warn, pText, true, true, ConsoleColor.Yellow);
        }

        public void Error(string pText)
        {
            WriteLine(LogLevel.Error, pText, true, true, ConsoleColor.Red);
        }

        private static void WriteLine(LogLevel pLevel, string pText, bool pAddDateTime, bool pWriteToConsole, ConsoleColor pColor)
        {
            if (pAddDateTime)
            {
                pText = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} : {pText}";
            }
            NlogLogger.Log(pLevel, pText);

            if (!pWriteToConsole)
            {
                return;
            }
            lock (ConsoleLock)
            {
                Console.ForegroundColor = pColor;
                Console.WriteLine(pText);
                Console.ResetColor();
            }
        }
    }
}
