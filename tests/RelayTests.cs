/*
 * Each test drives the relay program end to end through a RelayRun. RelayRun starts it with
 * command-line arguments, exposes its console Output and its Log, and provides a Listener that
 * records each notification request received. Its Execute method reads and changes the program's
 * databases directly. Most tests seed the databases, start the program, poll with WaitFor until
 * the expected output, log or request appears, and then Stop it. The last two tests call the
 * message queue and HttpFunctions directly.
 */
using System;
using System.IO;
using System.Linq;
using MessageNotificationRelayService.HttpHandling;
using MessageNotificationRelayService.Lib;
using MessageNotificationRelayService.Models;
using Xunit;

namespace MessageNotificationRelayService.Tests
{
    /// <summary>
    /// Each test starts the built program as a user would and reads what it prints, logs, sends
    /// and records.
    /// </summary>
    public class RelayTests
    {
        [Fact]
        public void CommandLineErrorsPrintTheHelp()
        {
            using (var oRun = new RelayRun())
            {
                // The arguments omit -t and give a non-numeric -q, so one run must report both
                // errors before printing the help with every option.
                oRun.Start("-l", "admin", "-p", "secret", "-u", oRun.Listener.Url, "-q", "abc");
                Assert.True(oRun.WaitForExit());
                Assert.Matches("Invalid command line:.*TargetServer", oRun.Output);
                Assert.Matches("Invalid command line:.*QueryTime", oRun.Output);
                foreach (var strOption in new[] { "-d, --DebugMode", "-t, --TargetServer", "-l, --Login", "-p, --Password", "-q, --QueryTime",
                    "-r, --DbResetTime", "-s, --QuerySpan", "-u, --TargetNotificationUrl", "-h, --HttpsLogin", "-w, --HttpsPassword", "-c, --HTTPThreadCount" })
                {
                    Assert.Contains(strOption, oRun.Output);
                }
                Assert.Contains("Example:", oRun.Output);
            }
        }

        [Fact]
        public void StartupStopsWithoutHistoryDatabaseOrServer()
        {
            using (var oRun = new RelayRun())
            {
                // Without the history database the program exits on its own before any poll, so
                // WaitForExit succeeds and no check is logged.
                File.Delete(Path.Combine(oRun.ProgramFolder, "NotificationHistory.db3"));
                oRun.Start(oRun.Args());
                Assert.True(oRun.WaitForExit());
                Assert.Contains("Could not find the NotificationHistory.db3 database - check your install", oRun.Output);
                Assert.DoesNotContain("Checking for new messages", oRun.Log);
            }
            using (var oRun = new RelayRun())
            {
                // An unreachable target server does not end the program; it keeps running after
                // logging the failure, so the test must stop it.
                oRun.Start(oRun.Args("-t", Path.Combine(oRun.ServerFolder, "missing")));
                Assert.True(RelayRun.WaitFor(() => oRun.Log.Contains("Failed to attach to Connection server messages via ODBC")));
                oRun.Stop();
            }
        }

        [Fact]
        public void RelaySendsEachNewPagerMessageOnce()
        {
            using (var oRun = new RelayRun())
            {
                // The second mailbox store is built from the same script as the first, so both
                // stores hold the same tables.
                oRun.CreateDatabase("unitymbxdb2", "unitymbxdb1.sql");
                // Both host names appear joined with a slash in the Machine element checked below.
                oRun.Execute("unitydirdb", "INSERT INTO vw_vmsserver VALUES (@p0), (@p1)", "hostA.example", "hostB.example");
                // The message query fails on the first store, whose database holds no tables.
                oRun.Execute("unitymbxdb0", "VACUUM");
                // carol's device is not a pager address, so her message is recorded in the history
                // with Notified 0 and is never sent.
                oRun.Execute("unitydirdb", "INSERT INTO vw_MailboxStoreMap VALUES (@p0), (@p1), (@p2)", "UnityMbxDb0", "UnityMbxDb1", "UnityMbxDb2");
                oRun.AddSubscriber("alice", "2001", "5551001@page.att.net");
                oRun.AddSubscriber("carol", "2003", "carol@mail.example");
                oRun.AddSubscriber("dave", "2004", "5552004@page.att.net");
                // The count given to AddMailbox comes back as UnseenMessageCount, 3 for alice and
                // 2 for dave.
                oRun.AddMailbox("unitymbxdb1", "alice", 3);
                oRun.AddMailbox("unitymbxdb1", "carol", 1);
                oRun.AddMailbox("unitymbxdb2", "dave", 2);
                // A duration of 7900 is reported as 7 seconds, so the fraction is dropped. The
                // ampersand in the subject must arrive escaped as &amp;.
                oRun.AddMessage("unitymbxdb1", "msg-alice", "alice", "inbox", 5, 7900, "Call from Bob & Co");
                oRun.AddMessage("unitymbxdb1", "msg-carol", "carol", "inbox", 5, 3000, "Call for carol");
                // msg-old differs from msg-alice mainly in its 3600 argument, and msg-saved sits
                // in the saved folder. Neither is sent or recorded: the history ends with 4 rows,
                // which are alice, carol, dave and later.
                oRun.AddMessage("unitymbxdb1", "msg-old", "alice", "inbox", 3600, 3000, "Old call");
                oRun.AddMessage("unitymbxdb1", "msg-saved", "alice", "saved", 5, 3000, "Saved call");
                oRun.AddMessage("unitymbxdb2", "msg-dave", "dave", "inbox", 5, 2000, "Call for dave");

                // -h and -w set the login that prefixes each recorded request, and -d turns on the
                // [debug] lines checked at the end.
                oRun.Start(oRun.Args("-h", "relayuser", "-w", "relaypw", "-d"));
                // Waiting for the first two sends, alice and dave, before adding msg-later means
                // msg-later can only be found by a later poll.
                Assert.True(RelayRun.WaitFor(() => oRun.Listener.Requests.Count >= 2));
                oRun.AddMessage("unitymbxdb1", "msg-later", "alice", "inbox", 0, 1000, "Later call");
                Assert.True(RelayRun.WaitFor(() => oRun.Listener.Requests.Count >= 3));
                // One more whole check, which must send nothing again.
                int iChecks = RelayRun.Count(oRun.Log, "Checking for new messages");
                // The counted check may already be under way, so two further "Checking" lines
                // ensure that at least one complete check starts after the last send.
                Assert.True(RelayRun.WaitFor(() => RelayRun.Count(oRun.Log, "Checking for new messages") >= iChecks + 2));
                Assert.Equal(0, oRun.Stop());

                var oRequests = oRun.Listener.Requests;
                // There are exactly three requests, for alice, dave and later, so no message was
                // sent twice across the repeated checks.
                Assert.Equal(3, oRequests.Count);
                Assert.All(oRequests, r => Assert.StartsWith("relayuser|<ControlRecord><System>Cisco Voicemail</System><Machine>hostA.example/hostB.example</Machine>", r));
                Assert.Contains(oRequests, r => r.Contains("<Userid>alice</Userid>") && r.Contains("<DeviceNumber>5551001</DeviceNumber>")
                    && r.Contains("<MessageSubject>Call from Bob &amp; Co</MessageSubject>") && r.Contains("<MessageDuration>7 seconds</MessageDuration>")
                    && r.Contains("<UnseenMessageCount>3</UnseenMessageCount>"));
                Assert.Contains(oRequests, r => r.Contains("<Userid>dave</Userid>") && r.Contains("<DeviceNumber>5552004</DeviceNumber>")
                    && r.Contains("<UnseenMessageCount>2</UnseenMessageCount>"));
                Assert.Contains(oRequests, r => r.Contains("<MessageSubject>Later call</MessageSubject>"));
                Assert.Equal(0L, oRun.Execute("history", "SELECT Notified FROM Notifications WHERE MessageId = @p0", "msg-carol"));
                Assert.Equal(3L, oRun.Execute("history", "SELECT COUNT(*) FROM Notifications WHERE Notified = 1"));
                Assert.Equal(4L, oRun.Execute("history", "SELECT COUNT(*) FROM Notifications"));
                Assert.Contains("[debug]", oRun.Log);
            }
        }

        [Fact]
        public void SecondStartOverTheSameHistorySendsNothingAgain()
        {
            using (var oRun = new RelayRun())
            {
                // AddPagerMessage seeds msg-alice for a pager device, which is sent once on the
                // first poll.
                oRun.AddPagerMessage();
                oRun.Start(oRun.Args());
                Assert.True(RelayRun.WaitFor(() => oRun.Listener.Requests.Count == 1));
                oRun.Stop();

                // The log keeps growing across both runs, so only text written after this length
                // belongs to the second start.
                int iLogLength = oRun.Log.Length;
                oRun.Start(oRun.Args());
                Assert.True(RelayRun.WaitFor(() => oRun.Log.Substring(iLogLength).Contains("[msg-alice] has already been processed")));
                oRun.Stop();
                Assert.Single(oRun.Listener.Requests);
            }
        }

        [Fact]
        public void FailedDeviceLookupIsNotRecordedAndSentOnceTheDirectoryAnswers()
        {
            using (var oRun = new RelayRun())
            {
                oRun.AddPagerMessage();
                // Renaming the device table makes the device lookup fail while everything else
                // still works.
                oRun.Execute("unitydirdb", "ALTER TABLE vw_notificationdevicesmtp RENAME TO devices_offline");
                oRun.Start(oRun.Args());
                Assert.True(RelayRun.WaitFor(() => RelayRun.Count(oRun.Log, "Checking for new messages") >= 2));
                // After two full checks with failed lookups the history is still empty, so the
                // message stays eligible for a later check.
                Assert.Equal(0L, oRun.Execute("history", "SELECT COUNT(*) FROM Notifications"));
                // Once the table is restored, the next check finds the device and sends the
                // message.
                oRun.Execute("unitydirdb", "ALTER TABLE devices_offline RENAME TO vw_notificationdevicesmtp");
                Assert.True(RelayRun.WaitFor(() => oRun.Listener.Requests.Count == 1));
                oRun.Stop();
            }
        }

        [Fact]
        public void WithoutMailstoreRowsItPollsUnityMbxDb1()
        {
            using (var oRun = new RelayRun())
            {
                // No mailbox stores are mapped in the directory, so the program falls back to the
                // single store UnityMbxDb1.
                oRun.Start(oRun.Args());
                Assert.True(RelayRun.WaitFor(() => oRun.Log.Contains("No messages found for UnityMbxDb1")));
                oRun.Stop();
                Assert.Contains("Mailstores detected=1", oRun.Log);
            }
        }

        /// <summary>
        /// Both values fall just outside 1 to 10, one on each side.
        /// </summary>
        [Theory]
        [InlineData("0")]
        [InlineData("11")]
        public void ThreadCountOutsideOneToTenRunsFiveThreads(string strThreadCount)
        {
            using (var oRun = new RelayRun())
            {
                oRun.Start(oRun.Args("-c", strThreadCount, "-d"));
                Assert.True(RelayRun.WaitFor(() => RelayRun.Count(oRun.Log, "[debug] Entering MessageImportBackgroundTask") >= 5));
                // The pause gives any extra worker threads time to log their start, so the count
                // of exactly 5 is meaningful.
                System.Threading.Thread.Sleep(3000);
                oRun.Stop();
                Assert.Equal(5, RelayRun.Count(oRun.Log, "[debug] Entering MessageImportBackgroundTask"));
                Assert.Contains("Invalid HTTP threadcount passed, must be between 1 and 10 - setting to 5", oRun.Output);
                Assert.Contains("HTTP thread count=5", oRun.Log);
            }
        }

        [Fact]
        public void DbResetTimeZeroResetsTheConnectionsEveryTenSeconds()
        {
            using (var oRun = new RelayRun())
            {
                // With -r set to 0, resets happen on the program's own short interval rather than
                // never.
                oRun.Start(oRun.Args("-r", "0"));
                Assert.True(RelayRun.WaitFor(() => RelayRun.Count(oRun.Log, "Attached to Connection server directory database") >= 2, 20));
                oRun.Stop();
                // Exactly two resets have been logged by the time two directory attachments
                // appear.
                Assert.Equal(2, RelayRun.Count(oRun.Log, "Resetting ODBC Database Connections"));
            }
        }

        [Fact]
        public void SendErrorIsLoggedAndTheMessageStillRecorded()
        {
            using (var oRun = new RelayRun())
            {
                oRun.AddPagerMessage();
                // No server listens on this free port, so every send fails.
                oRun.Start(oRun.Args("-u", $"http://127.0.0.1:{NotifyListener.FreePort()}/sms/restService/sendAdjusterMsg"));
                Assert.True(RelayRun.WaitFor(() => oRun.Log.Contains("Error in HTTP send library:")));
                // Execute returns a boxed value, so the comparison uses 1L.Equals. The history row
                // exists even though the send failed.
                Assert.True(RelayRun.WaitFor(() => 1L.Equals(oRun.Execute("history", "SELECT COUNT(*) FROM Notifications WHERE MessageId = @p0", "msg-alice"))));
                oRun.Stop();
            }
        }

        [Fact]
        public void InsertDummyMessagesQueuesThatMany()
        {
            // MessageQueue is static and shared by every test in the process, so it is drained
            // first to make the count exact.
            MessageInfo oMessage;
            while (Program.MessageQueue.TryDequeue(out oMessage))
            {
            }
            Program.InsertDummyMessagesForProcessing(3);
            Assert.Equal(3, Program.MessageQueue.Count);
        }

        [Fact]
        public void HttpFunctionsAddsTheProtocolAndReportsErrorStatus()
        {
            using (var oListener = new NotifyListener())
            {
                // The protocol is given separately, and the address below has its scheme stripped,
                // so DoWebRequest must add the protocol itself.
                var oFunctions = new HttpFunctions(new LoggingNlog(), "http");
                string strError = null;
                oFunctions.ErrorEvent += (f, e) => strError = e.Message;
                var strAddress = oListener.Url.Substring("http://".Length) + "?caller=relay";

                Assert.Equal(200, oFunctions.DoWebRequest(strAddress, HttpMethod.GET).StatusCode);
                // The listener's record shows that the caller query value reached the server.
                Assert.Equal("|relay|", oListener.Requests.Single());
                Assert.Null(strError);

                // With the listener answering 500, DoWebRequest still returns the status code but
                // also raises ErrorEvent with a message naming it.
                oListener.StatusCode = 500;
                Assert.Equal(500, oFunctions.DoWebRequest(strAddress, HttpMethod.GET).StatusCode);
                Assert.Contains("500", strError);
            }
        }
    }
}
