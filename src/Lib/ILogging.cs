using System;

namespace MessageNotificationRelayService.Lib
{
    /// <summary>
    /// Log writer shared by the program and the HTTP functions; every line goes to the log file.
    /// </summary>
    public interface ILogging
    {
        /// <summary>
        /// Debug lines are written only while this is on.
        /// </summary>
        bool DebugMode { get; set; }

        /// <summary>
        /// Writes a line, with the date and time in front of it when pAddDateTime is set, and also to
        /// the console in pColor when pWriteToConsole is set.
        /// </summary>
        void Info(string pText, bool pAddDateTime = true, bool pWriteToConsole = true, ConsoleColor pColor = ConsoleColor.Gray);

        void Debug(string pText, bool pAddDateTime = true);

        /// <summary>
        /// Warnings and errors always reach the console as well.
        /// </summary>
        void Warn(string pText);

        void Error(string pText);
    }
}
