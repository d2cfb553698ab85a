/*
 * Gives each test its own temporary folder holding a copy of the built program, with the history
 * database from src and no old logs, and a server folder. The server folder holds unitydirdb and
 * unitymbxdb1, built with the tables of their scripts but none of the scripts' rows. Tests fill
 * the databases through the Add methods or Execute, start the program with Args and Start, poll
 * Output, Log, Listener.Requests or the history with WaitFor, and end it with Stop. Dispose kills
 * a process that is still running, closes the listener and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace MessageNotificationRelayService.Tests
{
    /// <summary>
    /// Starts of the built program, from a copy of its build output with an empty history database,
    /// against a folder of stand-in server databases and a NotifyListener.
    /// </summary>
    internal class RelayRun : IDisposable
    {
        /// <summary>
        /// For a test output folder such as tests/bin/Debug/net10.0/, four steps up reach the
        /// folder that holds src and stubs.
        /// </summary>
        private static readonly string RootFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance has a folder of its
        /// own and parallel tests share no files.
        /// </summary>
        private readonly string _testFolder = Path.Combine(Path.GetTempPath(), "relaytest-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;
        internal readonly string ProgramFolder;
        internal readonly string ServerFolder;
        internal readonly NotifyListener Listener = new NotifyListener();

        internal RelayRun()
        {
            // The parent of the test output folder is the build configuration, for example Debug,
            // so the program is taken from the same configuration as the tests.
            var strBuildFolder = Path.Combine(RootFolder, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");
            ProgramFolder = Path.Combine(_testFolder, "program");
            foreach (var strFile in Directory.GetFiles(strBuildFolder, "*", SearchOption.AllDirectories))
            {
                var strCopy = Path.Combine(ProgramFolder, Path.GetRelativePath(strBuildFolder, strFile));
                Directory.CreateDirectory(Path.GetDirectoryName(strCopy));
                File.Copy(strFile, strCopy);
            }
            // Any log copied from the build output is removed, so Log shows only this run's lines.
            if (Directory.Exists(Path.Combine(ProgramFolder, "Logs")))
            {
                Directory.Delete(Path.Combine(ProgramFolder, "Logs"), true);
            }
            // Overwrite is needed because the build output copied above may already contain a
            // NotificationHistory.db3.
            File.Copy(Path.Combine(RootFolder, "src", "NotificationHistory.db3"), Path.Combine(ProgramFolder, "NotificationHistory.db3"), true);

            ServerFolder = Path.Combine(_testFolder, "cxnserver");
            Directory.CreateDirectory(ServerFolder);
            CreateDatabase("unitydirdb", "unitydirdb.sql");
            CreateDatabase("unitymbxdb1", "unitymbxdb1.sql");
        }

        internal string Output
        {
            get { lock (_output) { return _output.ToString(); } }
        }

        internal string Log
        {
            get
            {
                var strFile = Path.Combine(ProgramFolder, "Logs", "MessageNotificationRelayService.log");
                if (!File.Exists(strFile))
                {
                    return "";
                }
                // FileShare.ReadWrite lets the log be read while the running program still holds
                // it open for writing.
                using (var oReader = new StreamReader(new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return oReader.ReadToEnd();
                }
            }
        }

        internal static int Count(string pText, string pPart)
        {
            // Escaping makes characters such as '[' match literally, and matches don't overlap:
            // Count("a[1] a[1]", "a[1]") gives 2.
            return Regex.Matches(pText, Regex.Escape(pPart)).Count;
        }

        /// <summary>
        /// Builds the database with the tables of a script of stubs/cxnserver, without its rows.
        /// </summary>
        internal void CreateDatabase(string pName, string pScript)
        {
            var strScript = File.ReadAllText(Path.Combine(RootFolder, "stubs", "cxnserver", pScript));
            // Only the statements before the first "INSERT INTO" run; a script without one makes
            // IndexOf return -1, and Substring then throws.
            Execute(pName, strScript.Substring(0, strScript.IndexOf("INSERT INTO")));
        }

        /// <summary>
        /// Runs SQL on a server database, or on "history"; @p0, @p1, ... take the values in order.
        /// </summary>
        internal object Execute(string pDatabase, string pSql, params object[] pValues)
        {
            // Names other than "history" are used as given for the file name, so pass them in
            // lower case, as the constructor does.
            var strFile = pDatabase == "history" ? Path.Combine(ProgramFolder, "NotificationHistory.db3") : Path.Combine(ServerFolder, pDatabase + ".db3");
            // With pooling off, disposing the connection closes the file, so nothing stays open on
            // it between calls or when Dispose deletes the folder.
            using (var oConnection = new SqliteConnection($"Data Source={strFile};Pooling=False"))
            using (var oCommand = oConnection.CreateCommand())
            {
                oConnection.Open();
                oCommand.CommandText = pSql;
                for (int i = 0; i < pValues.Length; i++)
                {
                    oCommand.Parameters.AddWithValue("@p" + i, pValues[i]);
                }
                // ExecuteScalar gives the first column of the first row, or null for statements
                // that return no rows, such as an INSERT.
                return oCommand.ExecuteScalar();
            }
        }

        internal void AddSubscriber(string pAlias, string pExtension, string pSmtpAddress)
        {
            // The id "sub-" plus the alias, for example "sub-alice", links the subscriber row to
            // its notification device row.
            Execute("unitydirdb", "INSERT INTO vw_subscriber VALUES (@p0, @p1, @p2)", "sub-" + pAlias, pAlias, pExtension);
            Execute("unitydirdb", "INSERT INTO vw_notificationdevicesmtp VALUES (@p0, @p1)", "sub-" + pAlias, pSmtpAddress);
        }

        /// <summary>
        /// The mailbox of the alias, with its inbox (type 1) and a saved folder (type 2).
        /// </summary>
        internal void AddMailbox(string pDatabase, string pAlias, int pUnseenCount)
        {
            // The mailbox gets the id "mbx-alice"; "inbox-alice" holds the unseen count, and
            // "saved-alice" is created with 0.
            Execute(pDatabase, "INSERT INTO vw_mailbox VALUES (@p0, @p1)", "mbx-" + pAlias, pAlias);
            Execute(pDatabase, "INSERT INTO vw_folder VALUES (@p0, @p1, 1, @p2), (@p3, @p1, 2, 0)",
                "inbox-" + pAlias, "mbx-" + pAlias, pUnseenCount, "saved-" + pAlias);
        }

        /// <summary>
        /// A new voice message that arrived pAgeSeconds ago in the folder ("inbox" or "saved").
        /// </summary>
        internal void AddMessage(string pDatabase, string pMessageId, string pAlias, string pFolder, int pAgeSeconds, long pDuration, string pSubject)
        {
            // The folder id is pFolder and the alias joined with "-", for example "inbox-alice",
            // so it has to match a folder that AddMailbox created. The arrival time is UTC minus
            // pAgeSeconds.
            Execute(pDatabase, "INSERT INTO vw_message VALUES (@p0, @p1, @p2, @p3, '5550100', @p4, @p5, 1, 2)", pMessageId, "mbx-" + pAlias,
                pFolder + "-" + pAlias, DateTime.UtcNow.AddSeconds(-pAgeSeconds).ToString("yyyy-MM-dd HH:mm:ss"), pDuration, pSubject);
        }

        /// <summary>
        /// One new inbox message, msg-alice, for a recipient with a pager device.
        /// </summary>
        internal void AddPagerMessage()
        {
            AddSubscriber("alice", "2001", "5551001@page.att.net");
            AddMailbox("unitymbxdb1", "alice", 1);
            AddMessage("unitymbxdb1", "msg-alice", "alice", "inbox", 5, 3000, "Call");
        }

        /// <summary>
        /// The options every start needs, checking every 3 seconds, then pExtra; a later option
        /// wins over an earlier one.
        /// </summary>
        internal string[] Args(params string[] pExtra)
        {
            return new[] { "-t", ServerFolder, "-l", "admin", "-p", "secret", "-u", Listener.Url, "-q", "3" }.Concat(pExtra).ToArray();
        }

        internal void Start(params string[] pArgs)
        {
            // Runs the copied dll through dotnet inside ProgramFolder; standard input is
            // redirected so that Stop can send Enter.
            var oStartInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = ProgramFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            oStartInfo.ArgumentList.Add("MessageNotificationRelayService.dll");
            foreach (var strArg in pArgs)
            {
                oStartInfo.ArgumentList.Add(strArg);
            }
            _process = new Process { StartInfo = oStartInfo };
            // Both streams append to one buffer under the same lock, so their lines interleave in
            // arrival order; the null Data sent at the end of a stream adds an empty line.
            _process.OutputDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            _process.ErrorDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            _process.Start();
            // Asynchronous reading can begin only after Start.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        internal static bool WaitFor(Func<bool> pCondition, int pSeconds = 30)
        {
            // The condition is checked before the time, so a condition that is already true
            // returns at once; otherwise it is checked every 200 ms, about 150 times in the
            // default 30 seconds.
            var dtEnd = DateTime.Now.AddSeconds(pSeconds);
            while (!pCondition())
            {
                if (DateTime.Now > dtEnd)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// The call without a timeout then waits for the last of the output to be read.
        /// </summary>
        internal bool WaitForExit()
        {
            if (!_process.WaitForExit(30000))
            {
                return false;
            }
            _process.WaitForExit();
            return true;
        }

        /// <summary>
        /// Sends Enter and returns the exit code.
        /// </summary>
        internal int Stop()
        {
            // An empty line is the Enter keypress, and ExitCode is read only once the wait shows
            // the process has ended.
            _process.StandardInput.WriteLine();
            Xunit.Assert.True(WaitForExit(), "the program did not end at Enter");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // _process is null when Start never ran, and Kill stops a process left running by a
            // failed test so that it doesn't hold files in the folder about to be deleted.
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
            }
            Listener.Dispose();
            Directory.Delete(_testFolder, true);
        }
    }
}
