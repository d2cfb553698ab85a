/*
 * Keeps a SQLite record of handled messages that can be looked up by MessageId, each row saying
 * whether the message was notified or failed. OpenDatabase must succeed before InsertNotification
 * or DoesNotificationExist, since both use the static connection it sets. Because it opens the
 * file in ReadWrite mode, the file has to exist already, and DoesDbFileExist checks for it. Both
 * queries take the same lock, so only one command runs on the shared connection at a time.
 */
using System;
using System.IO;
using MessageNotificationRelayService.Models;
using Microsoft.Data.Sqlite;

namespace MessageNotificationRelayService.Lib
{
    /// <summary>
    /// The SQLite history of handled messages, NotificationHistory.db3 in the program's own folder.
    /// </summary>
    public static class NotificationHistoryDb
    {
        /// <summary>
        /// Built from the program's base directory, not the working directory, so the file is found
        /// wherever the program is started from.
        /// </summary>
        private static readonly string DbFilePath = Path.Combine(AppContext.BaseDirectory, "NotificationHistory.db3");
        /// <summary>
        /// Set by OpenDatabase, so call that before either query method.
        /// </summary>
        private static SqliteConnection DbConnection;

        /// <summary>
        /// The check routine and every HTTP worker task use the one connection, so calls are made
        /// one at a time.
        /// </summary>
        private static readonly object DbLock = new object();

        public static bool DoesDbFileExist()
        {
            return File.Exists(DbFilePath);
        }

        /// <summary>
        /// Returns false, with the reason in the log, when the database can't be opened.
        /// </summary>
        public static bool OpenDatabase()
        {
            try
            {
                // Mode=ReadWrite makes Open throw when the file is missing instead of creating an
                // empty database, so a missing file ends in the catch and returns false.
                DbConnection = new SqliteConnection($"Data Source={DbFilePath};Mode=ReadWrite");
                DbConnection.Open();
                return true;
            }
            catch (Exception oException)
            {
                Program.Log.Error("(error) opening NotificationHistory.db3 in OpenDatabase:" + oException.Message);
                return false;
            }
        }

        public static void InsertNotification(MessageInfo pMessage, bool pNotified, bool pFailed)
        {
            lock (DbLock)
            {
                using (var oCommand = DbConnection.CreateCommand())
                {
                    oCommand.CommandText = @"INSERT INTO Notifications (MessageId, MailboxId, MailstoreName, RecipientAlias,
                        RecipientNumber, Subject, ArrivalTime, Notified, Failed, RecordedTime)
                        VALUES (@MessageId, @MailboxId, @MailstoreName, @RecipientAlias, @RecipientNumber, @Subject,
                        @ArrivalTime, @Notified, @Failed, @RecordedTime)";
                    oCommand.Parameters.AddWithValue("@MessageId", pMessage.MessageId);
                    oCommand.Parameters.AddWithValue("@MailboxId", pMessage.MailboxId);
                    oCommand.Parameters.AddWithValue("@MailstoreName", pMessage.MailstoreName);
                    oCommand.Parameters.AddWithValue("@RecipientAlias", pMessage.RecipientAlias);
                    // The RecipientNumber column takes the message's RecipientExtension.
                    oCommand.Parameters.AddWithValue("@RecipientNumber", pMessage.RecipientExtension);
                    oCommand.Parameters.AddWithValue("@Subject", pMessage.Subject);
                    oCommand.Parameters.AddWithValue("@ArrivalTime", pMessage.ArrivalTime);
                    oCommand.Parameters.AddWithValue("@Notified", pNotified);
                    oCommand.Parameters.AddWithValue("@Failed", pFailed);
                    // RecordedTime is the local time of the insert, separate from the message's
                    // ArrivalTime.
                    oCommand.Parameters.AddWithValue("@RecordedTime", DateTime.Now);
                    oCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True once a row with the message's MessageId is recorded.
        /// </summary>
        public static bool DoesNotificationExist(MessageInfo pMessage)
        {
            lock (DbLock)
            {
                using (var oCommand = DbConnection.CreateCommand())
                {
                    oCommand.CommandText = "SELECT COUNT(*) FROM Notifications WHERE MessageId = @MessageId";
                    oCommand.Parameters.AddWithValue("@MessageId", pMessage.MessageId);
                    // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long; two
                    // rows with the same MessageId give 2, which still reads as true.
                    return (long)oCommand.ExecuteScalar() > 0;
                }
            }
        }
    }
}
