/*
 * Polls the voicemail message databases of a Connection server over ODBC for recent voice messages
 * and finds which recipients have an SMTP notification device with a particular pager domain. For
 * each of them it sends one HTTP GET whose query parameters carry escaped XML. Main parses
 * options, opens the local notification history, connects a messages session and a directory
 * session, then starts worker tasks and two timers. Each message check adds candidates to a shared
 * queue; workers take them off, send them and record them in the history, which both sides consult
 * so that overlapping query windows do not notify twice. A shared lock keeps the periodic
 * connection reset apart from message checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Cisco.UnityConnection.OdbcSdk;
using Fclp;
using IBM.Data.Informix;
using MessageNotificationRelayService.HttpHandling;
using MessageNotificationRelayService.Lib;
using MessageNotificationRelayService.Models;
using Timer = System.Timers.Timer;

namespace MessageNotificationRelayService

{
    internal class Program
    {
        // Database connections
        internal static UnityConnectionServerOdbcSdk CxnServerMessages;
        /// <summary>
        /// The directory session. It serves the mailstore, server name, device and folder count
        /// lookups, while CxnServerMessages is switched between mailstore databases. Both are
        /// replaced with new instances whenever connections are reattached.
        /// </summary>
        internal static UnityConnectionServerOdbcSdk CxnServerDirectory;
        /// <summary>
        /// Fires every QueryTime seconds to run a message check under ResettingDbConnectionLock.
        /// </summary>
        internal static Timer MessageCheckTimer;
        /// <summary>
        /// Fires every DbResetTime minutes plus 10 seconds to rebuild both sessions. It is disabled
        /// while a failed reattach is being retried.
        /// </summary>
        internal static Timer DbResetTimer;
        /// <summary>
        /// Held by each timer-driven message check and by the connection reset, so a check never
        /// queries a session that is being disposed and replaced.
        /// </summary>
        internal static object ResettingDbConnectionLock = new object();
        internal static ILogging Log = new LoggingNlog();
        internal static readonly FluentCommandLineParser CliParser = new FluentCommandLineParser();
        internal static HttpFunctions OHttpFunctions = new HttpFunctions(Log, "https");
        /// <summary>
        /// Filled once at startup; each check switches the messages session to every name in turn.
        /// It falls back to UnityMbxDb1 when the lookup returns nothing.
        /// </summary>
        internal static List<string> Mailstores = new List<string>();
        /// <summary>
        /// Check code adds to this queue and the worker tasks drain it. The same message can sit in
        /// it twice when two overlapping checks find it before it is sent.
        /// </summary>
        internal static ConcurrentQueue<MessageInfo> MessageQueue = new ConcurrentQueue<MessageInfo>();

        // Formatting string for Informix database timestamp comparisons
        private const string InformixDateFormatString = "yyyy-MM-dd HH:mm:ss";

        // Indication to cancel the background tasks
        internal static bool CancelationRequested = false;

        // Command line options
        internal static string CxNServerNamePair;
        internal static string CxnServerName;
        internal static string ServerLogin;
        internal static string ServerPassword;
        internal static bool Debug;
        internal static string TargetNotifcationUrl;
        /// <summary>
        /// Seconds between checks. Together with QuerySpan it also sets how far back each check
        /// looks.
        /// </summary>
        internal static int QueryTime;
        internal static int DbResetTime;
        internal static string AliasPrefix;
        /// <summary>
        /// Extra seconds of look-back added to QueryTime, so that consecutive query windows
        /// overlap.
        /// </summary>
        internal static int QuerySpan;
        internal static string HttpLogin;
        internal static string HttpPassword;
        /// <summary>
        /// Number of worker tasks. Main forces it into 1 to 10.
        /// </summary>
        internal static int iHttpThreadCount;

        /// <summary>
        /// Startup runs in a fixed order: options, then the history database, then the server
        /// sessions, then mailstores and server names, then workers and timers. Each later step
        /// relies on the ones before it, and any failure up to the server sessions ends the
        /// program.
        /// </summary>
        private static void Main(string[] args)
        {
            DumpApplicationInfoToLog();

            // parse input params passed via command line
            if (!ParseCommandLine(args))
            {
                // Invalid command line, exit
                DisplayCommandLineOptions();
                // Blocks for a key so the usage text stays on screen before Main returns.
                Console.ReadKey();
                return;
            }

            // Out-of-range values such as 0 or 12 are replaced by 5 workers rather than stopping
            // startup.
            if (iHttpThreadCount < 1 | iHttpThreadCount > 10)
            {
                Log.Warn("Invalid HTTP threadcount passed, must be between 1 and 10 - setting to 5");
                iHttpThreadCount = 5;
            }

            // Write out command options to log
            LogCliOptions();

            // Validate embedded database exists and is accessible
            if (!NotificationHistoryDb.DoesDbFileExist())
            {
                Log.Error("Could not find the NotificationHistory.db3 database - check your install");
                Console.ReadKey();
                return;
            }

            // Open DB connection
            if (!NotificationHistoryDb.OpenDatabase())
            {
                Log.Error("Could not open the NotificationHistory.db3 database - check the log for more details");
                Console.ReadKey();
                return;
            }

            Console.WriteLine();

            // Both sessions must connect before mailstores can be read. A failure is already
            // logged inside, so this only waits for Enter and exits.
            if (!ReattachDbConnections())
            {
                Console.ReadLine();
                return;
            }

            // Fetch the list of mailstores in Connection
            Mailstores = GetMailstoresList();
            // An empty list means the lookup failed or found no rows; the default messages
            // database is still checked so the service keeps working.
            if (Mailstores.Count == 0)
            {
                // At least one database - UnityMbxDb1
                Mailstores.Add("UnityMbxDb1");
            }
            Log.Info($"Mailstores detected={Mailstores.Count}", true, false);

            // Must run after the directory session exists. Its result goes into every
            // notification's Machine element.
            GetServerNamePair();
            Log.Info($"Connection server name pair={CxNServerNamePair}", true, false);

            // setup the error catching
            OHttpFunctions.ErrorEvent += OHttpFunctionsOnErrorEvent;

            // Start up the background processing thread
            StartProcessingMessages();

            // Register the message check timer - queries for new messages
            MessageCheckTimer = new Timer(QueryTime*1000);
            MessageCheckTimer.Elapsed += MessageCheckTimerOnElapsed;
            MessageCheckTimer.Enabled = true;

            // Register the menu command timer - cycles the database connection
            DbResetTimer = new Timer((DbResetTime*(1000*60))+10000);
            // DbResetTime is in minutes. The default 60 gives 60 × 60000 + 10000 = 3,610,000 ms.
            DbResetTimer.Elapsed += DbResetTimerOnElapsed;
            DbResetTimer.Enabled = true;

            Console.WriteLine();
            Console.WriteLine("Monitoring for new messages...");
            Console.WriteLine("Press enter to exit application");
            
            // Initial check at startup
            CheckForNewMessages();

            // Wait for a user enter key press then exit cleanly
            Console.ReadLine();
            // Only the message check timer is disabled here before Main returns.
            MessageCheckTimer.Enabled = false;
            Log.Info("Exiting application at user input", false);      
        }

        /// <summary>
        /// Joins the HostName rows with slashes, so rows "cxn1" and "cxn2" give "cxn1/cxn2". A
        /// failed or empty query leaves it as an empty string.
        /// </summary>
        private static void GetServerNamePair()
        {
            CxNServerNamePair = "";

            var sqlCommand = "SELECT HostName FROM vw_vmsserver";
            DataTable oDataTable;
            if (!CxnServerDirectory.FillDataTableBlocking(sqlCommand, out oDataTable).Successful)
            {
                Log.Error("Failure fetching server name pair at startup");
                return;
            }
            if (oDataTable == null || oDataTable.Rows.Count == 0)
            {
                Log.Error("Failure fetching server name pair at startup");
                return;
            }

            foreach (DataRow row in oDataTable.Rows)
            {
                // Every row appends a trailing slash, and the TrimEnd below removes the last one.
                CxNServerNamePair = CxNServerNamePair + row[0] + "/";
            }
            CxNServerNamePair = CxNServerNamePair.TrimEnd('/');
        }

        /// <summary>
        /// Subscribed in Main; errors raised by the HTTP library are only logged, and the message
        /// flow is not affected.
        /// </summary>
        private static void OHttpFunctionsOnErrorEvent(HttpFunctions pFunctions, HttpFunctions.ErrorArgs pErrorArgs)
        {
            Log.Error("Error in HTTP send library:" + pErrorArgs.Message);
        }

        /// <summary>
        /// Returns the MailDatabase values in reader order. A failed query or a result with no rows
        /// returns an empty list, and the caller supplies the default store.
        /// </summary>
        public static List<string> GetMailstoresList()
        {
            var oFetchResult = new List<string>();

            IfxDataReader oDataReader;
            var sqlCommand = "SELECT MailDatabase FROM vw_MailboxStoreMap";
            var oResult = CxnServerDirectory.FillDataReaderInformix(sqlCommand, out oDataReader);
            if (!oResult.Successful)
            {
                Log.Error("(error) fetching MailDatabse values from vw_MailboxStoreMap in GetMailstoresList on ConnectionADONETDatabaseFunctions:" + oResult.ErrorDetails);
                // On failure the reader may not have been created, so it is closed only when
                // present.
                if (oDataReader != null)
                {
                    oDataReader.Close();
                }
                return oFetchResult;
            }

            // This first Read already positions on row one, which is why a do-while adds that row
            // before reading again.
            if (!oDataReader.Read())
            {
                Log.Error("(error) No mailstores found in GetMailstoresList on ConnectionADONETDatabaseFunctions");
                oDataReader.Close();
                return oFetchResult;
            }

            do
            {
                oFetchResult.Add(oDataReader[0].ToString());

            } while (oDataReader.Read());
            
            oDataReader.Close();

            return oFetchResult;
        }

        /// <summary>
        /// Logs in the output file the command line options selected at startup
        /// </summary>
        private static void LogCliOptions()
        {
            // Both passwords are left out of this listing.
            Log.Info("Selected command options:");
            Log.Info($"       Target server={CxnServerName}");
            Log.Info($"       Login account={ServerLogin}");
            Log.Info($"          Query time={QueryTime} seconds");
            Log.Info($"        Db reset time={DbResetTime} minutes");
            Log.Info($"          Query span={QuerySpan}");
            Log.Info($"    Notification URL={TargetNotifcationUrl}");
            Log.Info($"         HTTPS Login={HttpLogin}");
            Log.Info($"          Debug mode={Log.DebugMode}");
            Log.Info($"   HTTP thread count={iHttpThreadCount}");
        }

        /// <summary>
        /// Writes the command line help text and an example to the console
        /// </summary>
        private static void DisplayCommandLineOptions()
        {
            Console.WriteLine("Command line options...");
            string strHelpText = "";
            // The callback captures the formatted help text, and ShowHelp then invokes it for
            // every option set up by ParseCommandLine. This only works after ParseCommandLine has
            // run.
            CliParser.SetupHelp("?").Callback(text => strHelpText = text);
            CliParser.HelpOption.ShowHelp(CliParser.Options);
            Console.WriteLine(strHelpText);
            Console.WriteLine("Example:");
            Console.WriteLine("MessageNotificationRelayService.exe -t cxnserver.example -l adminguy -p mypw -u notify.example/sms/restService/sendAdjusterMsg");
        }

        /// <summary>
        /// Sets up and parses the command line options
        /// </summary>
        /// <param name="pParams"></param>
        /// <returns>false if the command line is invalid</returns>
        private static bool ParseCommandLine(string[] pParams)
        {
            // Each callback writes into a static field while Parse runs. Options with SetDefault
            // take that value when they are omitted.
            CliParser.Setup<bool>('d', "DebugMode")
                .Callback(val => Log.DebugMode = val)
                .SetDefault(false)
                .WithDescription("Enable debugging output in logging output. Default false.");

            // TargetServer, Login, Password and TargetNotificationUrl are required; leaving any of
            // them out makes Parse report errors.
            CliParser.Setup<string>('t', "TargetServer")
                .Callback(val => CxnServerName = val)
                .Required()
                .WithDescription("Target server name or IP address of the Connection server to attach to");

            CliParser.Setup<string>('l', "Login")
                .Callback(val => ServerLogin = val)
                .Required()
                .WithDescription("User name to log into target Connection server as");

            CliParser.Setup<string>('p', "Password")
                .Callback(val => ServerPassword = val)
                .Required()
                .WithDescription("Password to use logging into the target Connection server");

            CliParser.Setup<int>('q', "QueryTime")
                .Callback(val => QueryTime = val)
                .SetDefault(60)
                .WithDescription("Query time in seconds for checking messages - defaults to every 60 seconds");

            CliParser.Setup<int>('r', "DbResetTime")
                .Callback(val => DbResetTime = val)
                .SetDefault(60)
                .WithDescription("Query time in minutes for cycling the DB connections - default every 60 minutes");

            CliParser.Setup<int>('s', "QuerySpan")
                .Callback(val => QuerySpan = val)
                .SetDefault(60)
                .WithDescription("Additional seconds to add to QueryTime for checking messages in the past.  Defaults to 60 seconds");

            CliParser.Setup<string>('u', "TargetNotificationUrl")
                .Callback(val => TargetNotifcationUrl = val)
                .Required()
                .WithDescription("URL path to hit with notification of inbound message - defaults to: blah");

            // SendNotification only applies the HTTPS credentials when the password is non-empty,
            // so the login alone has no effect.
            CliParser.Setup<string>('h', "HttpsLogin")
                .Callback(val => HttpLogin = val)
                .SetDefault("")
                .WithDescription("User name to log into target notification HTTPS server with - defaults to empty meaning HTTP is used");

            CliParser.Setup<string>('w', "HttpsPassword")
                .Callback(val => HttpPassword = val)
                .SetDefault("")
                .WithDescription("Password to log into target notification HTTPS server with - defaults to empty meaning HTTP is used");

            // Values outside 1 to 10 are not rejected here; Main replaces them with 5.
            CliParser.Setup<int>('c', "HTTPThreadCount")
                .Callback(val => iHttpThreadCount = val)
                .SetDefault(5)
                .WithDescription("How many threads to have processing outbound HTTP requests. Defaults to 5. Max 10.");

            var oResult = CliParser.Parse(pParams);
            // On errors the caller prints the usage text and stops.
            if (oResult.HasErrors)
            {
                Console.WriteLine("Invalid command line: " + oResult.ErrorText);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows the version, server and queue size in the console title bar
        /// </summary>
        internal static void UpdateConsoleTitle()
        {
            // Called from check code and from every worker. The title therefore shows the queue
            // length as last seen by whichever thread ran it.
            var oVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Console.Title = $"Notification Relay Service:{oVersion}, CxN server={CxnServerMessages}, messages in queue={MessageQueue.Count}";
        }

        /// <summary>
        /// Writes the application header to the log at startup
        /// </summary>
        internal static void DumpApplicationInfoToLog()
        {
            var oVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Console.Title = "Notification Relay Service: " + oVersion;
            Log.Info("*****************************************", false, false);
            Log.Info("Message Notification Relay Service=" + oVersion, false, false);
            Log.Info("*****************************************", false, false);
            Log.Info("", false);
            Log.Info("Search for '(error)' or '(warning)' to look for problems", false, false);
            Log.Info("", false);
        }

        /// <summary>
        /// Inserts dummy messages into the processing queue - helpful for testing
        /// </summary>
        /// <param name="pMessageCount"></param>
        internal static void InsertDummyMessagesForProcessing(int pMessageCount)
        {
            for (int i = 0; i < pMessageCount; i++)
            {
                // Skips the device lookup and URL building and enqueues straight for sending.
                // Every entry carries the same fixed URL, and the ids are the loop index 0 to n-1.
                AddMessageToBeSent(new MessageInfo(i.ToString(),i.ToString(),$"test subject {i}",$"ANI:{i}",DateTime.Now,1000+i,$"alias{i}","1000"+i,"UnityMbxDb1"){ XmlToSend = "http://notify.example/sms/restService/sendAdjusterMsg?ver=1.0&caller=<ControlRecord><System>Cisco Voicemail</System><Machine>cxnserver01/cxnserver02.example</Machine><Userid>testuser</Userid></ControlRecord>&data=<SMSData><AdjData><TemplateCode>ADFMCVoiceMail</TemplateCode><DeviceNumber>3189</DeviceNumber><Personalizers><MessageSubject>Message from Test User (3189)</MessageSubject><MessageArrivalTime>5/24/2018 8:27 AM</MessageArrivalTime><MessageDuration>6 seconds</MessageDuration><UnseenMessageCount>1</UnseenMessageCount><CallbackNote>Please dial 555-555-0100 to listen to it</CallbackNote></Personalizers></AdjData></SMSData>" });
            }
        }

        /// <summary>
        /// Main background timer - queries the DB every QueryTime seconds with a QuerySpan overlap to catch dropped messages
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="elapsedEventArgs"></param>
        private static void MessageCheckTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Ticks that fire during a connection reset wait here until the reset, including its
            // 5-second retries, has finished.
            lock (ResettingDbConnectionLock)
            {
                CheckForNewMessages();    
            }
        }

        /// <summary>
        /// Queries the Connection server to look for any messages left in QueryTime+QuerySpan
        /// </summary>
        private static void CheckForNewMessages()
        {
            Log.Info($"Checking for new messages:{DateTime.Now}");

            // The look-back is QueryTime plus QuerySpan seconds. With both at 60, a check at
            // 10:05:00 local asks for arrivals after 10:03:00 local, so each message falls inside
            // about two consecutive windows.
            DateTime sysTime = DateTime.Now;
            sysTime = sysTime.Subtract(new TimeSpan(0, 0, 0, (QueryTime + QuerySpan)));

            // The bound is converted to UTC and formatted for Informix, so database arrival times
            // are compared as UTC.
            var strTimeToQueryWith = sysTime.ToUniversalTime().ToString(InformixDateFormatString);

            // A single messages session serves all stores; ChangeActiveDatabase switches it before
            // each query, which is why this must not overlap a reattach.
            foreach (var mailstore in Mailstores)
            {
                // Setup the query to run on the correct database
                CxnServerMessages.ChangeActiveDatabase(mailstore);

                // Query the messages database for any message recent enough
                var sqlCommand = @"SELECT vw_message.arrivaltime, vw_message.mailboxobjectid, vw_message.messageobjectid,vw_message.callerani,
                            vw_message.duration, vw_message.subject, vw_mailbox.Description, UnityDirDb:vw_subscriber.dtmfaccessid 
                            FROM vw_message, vw_mailbox, vw_folder, unitydirdb:vw_subscriber 
                            WHERE vw_message.MailboxObjectId=vw_mailbox.MailboxObjectId 
                            AND unitydirdb:vw_subscriber.alias=vw_mailbox.description 
                            AND vw_message.recent='1' 
                            AND vw_message.type='2' 
                            AND vw_folder.folderobjectid = vw_message.folderobjectid
                            AND vw_folder.type=1
                            AND vw_message.arrivalTime > ?";

                DataTable oNewMessagesTable;
                // The UTC time string fills the single ? placeholder. The query joins message,
                // mailbox, folder and the directory's subscriber view to get the recipient alias
                // and DTMF access id.
                var oResult = CxnServerMessages.FillDataTableBlocking(sqlCommand, out oNewMessagesTable, false, strTimeToQueryWith);
                if (!oResult.Successful)
                {
                    // The next check finds this store's messages again within its overlap.
                    Log.Error($"(error) querying new messages for {mailstore}:" + oResult.ErrorDetails);
                    // The other mailstores are still checked.
                    continue;
                }

                // Did we find any messages?
                if (oNewMessagesTable.Rows.Count == 0)
                {
                    Log.Info($"    No messages found for {mailstore}", true, false);
                    continue;
                }

                // Each row becomes a MessageInfo. ArrivalTime is read back and converted to local
                // time, matching the UTC bound used above. Duration becomes MessageLength, which
                // GetXmlString divides by 1000 to show seconds.
                Log.Info($"    {oNewMessagesTable.Rows.Count} messages found for {mailstore}", true, false);

                // Process found messages
                foreach (DataRow row in oNewMessagesTable.Rows)
                {
                    // Add it to queue for sending
                    AddMessageToQueueForProcessing(new MessageInfo(row["messageobjectid"].ToString(),
                        row["mailboxobjectid"].ToString(),
                        row["Subject"].ToString(),
                        row["CallerAni"].ToString(),
                        row["ArrivalTime"].ToString().ToDate().ToLocalTime(),
                        row["duration"].ToString().ToLong(),
                        row["Description"].ToString(),
                        row["dtmfaccessid"].ToString(),
                        mailstore));
                }
            }            
        }

        /// <summary>
        /// Processes an individual message object by:
        /// 1. Determining the message recipient's info
        /// 2. Does the recipient have an email notification device?
        /// 3. Build the notification URL for the message
        /// 4. Queue the message for send via HTTP
        /// </summary>
        /// <param name="pMessage"></param>
        private static void AddMessageToQueueForProcessing(MessageInfo pMessage)
        {
            // There are three outcomes: already in the history, so skipped; no matching device, so
            // recorded as not notified; or a device is found, so the URL is built and the message
            // is queued.
            if (pMessage == null)
            {
                Log.Error("Null message object passed to Process Message");
                return;
            }

            Log.Info("Processing:" + pMessage);

            // The first duplicate check. It only catches messages already recorded. A message that
            // is queued but not yet sent is not recorded, so the worker checks again after
            // dequeue.
            if (HasMessageBeenProcessed(pMessage))
            {
                Log.Info($"     Message with id=[{pMessage.MessageId}] has already been processed, skipping");
                return;
            }

            string strTargetPhone;
            
            // Does the recipient have an email notification device?
            if (!IsMailboxGettingNotifications(pMessage, out strTargetPhone))
            {
                // The lookup failed: left unrecorded, so the next check tries the message again.
                if (strTargetPhone == null)
                {
                    // Returning without recording lets the next overlapping check pick this
                    // message up and retry the lookup.
                    return;
                }
                Log.Info($"    Mailbox is not one being monitored", true, true, ConsoleColor.Yellow);
                // Recorded with notified and failed both false, so later checks skip it at the
                // history check above.
                AddMessageToProcessedList(pMessage,false,false);
                return;
            }

            // The recipient extension is replaced by the local part of the pager address, which
            // becomes DeviceNumber in the URL.
            pMessage.RecipientExtension = strTargetPhone;
            // Must run after the extension is set, because the URL captures it.
            GetXmlString(ref pMessage);
            AddMessageToBeSent(pMessage);
        }

        /// <summary>
        /// Returns true and the part of the pager address before the domain for the first matching
        /// device; tries three times with 400 ms between attempts, so a miss costs about 800 ms of
        /// sleep. A failed lookup returns false at once and leaves strTargetPhone null.
        /// </summary>
        private static bool IsMailboxGettingNotifications(MessageInfo pMessage, out string strTargetPhone)
        {
            // A new SMTP notification device may not immediately find its way into the directory - check a couple times before giving up
            int iTryCount = 0;
            while (true)
            {
                // The same query runs on each attempt, with the recipient alias as its only
                // parameter.
                var sqlCommand = @"select vw_notificationdevicesmtp.SmtpAddress from vw_notificationdevicesmtp, vw_subscriber where vw_subscriber.alias = ? and vw_subscriber.ObjectId = vw_notificationdevicesmtp.SubscriberObjectId";            
                DataTable oNotificationDetailsTable;
                var oResult = CxnServerDirectory.FillDataTableBlocking(sqlCommand, out oNotificationDetailsTable, false, pMessage.RecipientAlias);
                if (!oResult.Successful)
                {
                    Log.Error("(error) fetching SMTP notification devices in IsMailboxGettingNotifications:" + oResult.ErrorDetails);
                    strTargetPhone = null;
                    return false;
                }
                // Reset on every attempt so a false result after the lookups always leaves it empty.
                strTargetPhone = "";
                // Rows are checked in result order and the first address with the pager suffix
                // wins. For example, an address whose local part is 1234 yields "1234".
                foreach (DataRow row in oNotificationDetailsTable.Rows)
                {
                    if (row[0].ToString().EndsWith("@page.att.net")) { 
                        strTargetPhone = row[0].ToString().Replace("@page.att.net", "");
                        return true;
                    }
                }
                // iTryCount is 0, then 1, then 2 after each miss, so the third empty result breaks
                // out after two 400 ms sleeps.
                if (iTryCount >= 2)
                {
                    break;
                }
                iTryCount++;
                Thread.Sleep(400);
            }
            
            Log.Info($"    Checking for SMTP notification device for alias=[{pMessage.RecipientAlias}] ending in @page.att.net returned no matches, user not getting notifications");
            return false;
        }

        /// <summary>
        /// Adds a message to the in-memory queue on for HTTP sending later
        /// </summary>
        /// <param name="pMessage"></param>
        private static void AddMessageToBeSent(MessageInfo pMessage)
        {
            try
            {
                // ConcurrentQueue allows this from the check thread while workers dequeue at the
                // same time.
                MessageQueue.Enqueue(pMessage);
                Log.Info("Message queued for sending:" + pMessage);

                Log.Info("Messages in queue=" + MessageQueue.Count, false, true, ConsoleColor.Green);
                UpdateConsoleTitle();
            }
            catch (Exception oException)
            {
                Log.Error("(error) enquing message in SendNotification:" + oException);
            }
        }

        /// <summary>
        /// Starts iHttpThreadCount copies of the worker loop and returns at once. A separate task
        /// waits on them, so Main is not blocked.
        /// </summary>
        private static void StartProcessingMessages()
        {
            Log.Debug("[debug] Entering StartProcessingMessages", false);

            // be prepared to hit off multiple threads - corporate wifi/internet is NOT very fast and seems to handle multiple conenctions well
            var oTasks = new Task[iHttpThreadCount];
            for (var i = 0; i < iHttpThreadCount; i++)
            {
                // Each worker is a polling loop that shares MessageQueue with the others.
                oTasks[i] = Task.Factory.StartNew(MessageNotificationBackgroundTask);
            }

            // The wait runs on its own task, so startup continues to the timers straight away.
            Task.Factory.StartNew(() =>
            {
                Task.WaitAll(oTasks);
            });
        }

        /// <summary>
        /// Polls the shared queue forever. An empty queue costs a 1-second sleep per pass, and each
        /// send is followed by a 10 ms pause.
        /// </summary>
        private static ReturnValue MessageNotificationBackgroundTask()
        {
            Log.Debug("[debug] Entering MessageImportBackgroundTask in ConnectionStreamBackupFunctions,cs", false);
            while (true)
            {
                // Cancel thread if requested by user
                if (CancelationRequested)
                {
                    return ReturnValue.Canceled;
                }

                // Has the queue been emptied by previous thread?
                if (MessageQueue.IsEmpty)
                {
                    // Queue has been emptied, just sleep and get called again later
                    Thread.Sleep(1000);
                    continue;
                }

                MessageInfo oMessage;
                // Another worker can take the last item between the IsEmpty test and this call, so
                // a miss just waits 100 ms and loops.
                if (!MessageQueue.TryDequeue(out oMessage))
                {
                    Log.Warn("(Warning) failed pulling message from queue in MessageImportBackgroundTask on ConnectionStreamBackupFunctions");
                    Thread.Sleep(100);
                    continue;
                }

                // The second duplicate check. It drops a copy whose twin another worker has
                // already sent and recorded.
                if (HasMessageBeenProcessed(oMessage))
                {
                    continue;
                }

                // A valid message that needs to be sent to the server
                Log.Info("Sending notification for:" + oMessage);
                SendNotification(oMessage);

                Log.Info("Messages in queue=" + MessageQueue.Count, false, false, ConsoleColor.Green);
                UpdateConsoleTitle();

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Replaces both sessions with fresh logins. The messages session comes first, and the
        /// directory session is only attempted if it succeeds. Either failure returns false.
        /// </summary>
        private static bool ReattachDbConnections()
        {
            Log.Info($"Resetting ODBC Database Connections to {CxnServerName}",true,true,ConsoleColor.DarkGreen);

            // existing DB connections  
            if (CxnServerMessages != null)
            {
                // Old sessions are disconnected and disposed before new ones are created.
                CxnServerMessages.Disconnect();
                CxnServerMessages.Dispose();
            }
            if (CxnServerDirectory != null)
            {
                CxnServerDirectory.Disconnect();
                CxnServerDirectory.Dispose();
            }

            CxnServerMessages = new UnityConnectionServerOdbcSdk("MessageNotificationRelayService", "", new UnityConnectionDatabaseInterfaceInformixAdoNet("MessageNotificationRelayService"));
            var oResult = CxnServerMessages.LoginDatabaseBlocking(CxnServerName, ServerLogin, ServerPassword);
            if (oResult.Successful)
            {
                UpdateConsoleTitle();
                // The messages session starts on UnityMbxDb1. Each check then switches it per
                // mailstore.
                CxnServerMessages.UpdateDatabaseName("UnityMbxDb1");
                Log.Info("Attached to Connection server messages database:" + CxnServerMessages);

                CxnServerDirectory = new UnityConnectionServerOdbcSdk("MessageNotificationRelayService", "", new UnityConnectionDatabaseInterfaceInformixAdoNet("MessageNotificationRelayService"));
                oResult = CxnServerDirectory.LoginDatabaseBlocking(CxnServerName, ServerLogin, ServerPassword);
                if (oResult.Successful)
                {
                    Log.Info("Attached to Connection server directory database:" + CxnServerDirectory);
                }
                else
                {
                    Log.Error("Failed to attach to Connection server directory via ODBC:" + oResult);
                    return false;
                }
            }
            else
            {
                Log.Error("Failed to attach to Connection server messages via ODBC:" + oResult);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cycles the DB connections to the Connection server every X minutes to prevent timeout issues on long-lived connections
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void DbResetTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // Holding the lock keeps message checks out while sessions are replaced. A failed
            // reattach is retried every 5 seconds for as long as it takes, with the lock still
            // held.
            lock (ResettingDbConnectionLock)
            {
                while (!ReattachDbConnections())
                {
                    // Disabled while retrying so the timer does not fire again during the wait.
                    DbResetTimer.Enabled = false;
                    Log.Error("Failed attaching to either the message or directory database via ODBC - waiting 5 seconds and trying again");
                    Thread.Sleep(5000);
                }
            }
            // Re-enabled after a successful reattach, which also covers the retry case above.
            DbResetTimer.Enabled = true;
        }

        /// <summary>
        /// Looks only in the local notification history, so its result depends on what has been
        /// recorded, not on what is queued.
        /// </summary>
        private static bool HasMessageBeenProcessed(MessageInfo pMessage)
        {
            return NotificationHistoryDb.DoesNotificationExist(pMessage);
        }

        /// <summary>
        /// pNotified and pFailed are stored with the message. Callers pass false/false for
        /// recipients with no device and true/false after a send.
        /// </summary>
        private static void AddMessageToProcessedList(MessageInfo pMessage, bool pNotified, bool pFailed)
        {
            NotificationHistoryDb.InsertNotification(pMessage, pNotified, pFailed);
        }

        /// <summary>
        /// Runs on a worker. It sends the prebuilt URL and then records the message, so later
        /// checks and workers skip it.
        /// </summary>
        private static void SendNotification(MessageInfo pMessage)
        {
            // Has the user passed a login and password?
            if (!string.IsNullOrEmpty(HttpPassword))
            {
                // The credentials are set on the single shared HttpFunctions instance, the same
                // values each time, and only when a password was given.
                OHttpFunctions.Login = HttpLogin;
                OHttpFunctions.Pw = HttpPassword;
            }

            Log.Info("Sending URL=" + pMessage.XmlToSend, false, true, ConsoleColor.DarkGreen);
            // The whole URL built by GetXmlString, with its query string, is sent as a GET.
            ResponseEvent oResponse = OHttpFunctions.DoWebRequest(pMessage.XmlToSend, HttpMethod.GET);

            Log.Info("Web response=" + oResponse, false, false);

            // The response is only logged; the history gets notified=true and failed=false
            // whatever it contains.
            AddMessageToProcessedList(pMessage,true,false);
        }

        /// <summary>
        /// Builds the GET URL into pMessage.XmlToSend. It needs RecipientExtension, MailboxId and
        /// MailstoreName set, and CxNServerNamePair read at startup.
        /// </summary>
        private static void GetXmlString(ref MessageInfo pMessage)
        {
            // Fetch the new message count for the target account
            var strSqlCmd = String.Format("SELECT untouchedvoicecnt from {0}:vw_folder WHERE mailboxobjectid=? AND type=1", pMessage.MailstoreName);
            // Stays 0 when the folder count query fails or does not return exactly one row.
            int iMessageCount = 0;
            DataTable oDataTable;
            // Runs on the directory session, using the mailstore name as a database prefix so it
            // reads that store's folder view. The result flag is not checked; only the table is.
            CxnServerDirectory.FillDataTableBlocking(strSqlCmd, out oDataTable, false, pMessage.MailboxId);
            if ((oDataTable != null)&& (oDataTable.Rows.Count == 1))
            {
                // The folder row of type 1 for the mailbox supplies the untouched voice message
                // count.
                iMessageCount = oDataTable.Rows[0][0].ToString().ToInt();
            }

            // 1 sec = 1000 bytes
            decimal decMessageLengthInSeconds = pMessage.MessageLength / 1000;

            // MessageLength / 1000 is long division done before the conversion to decimal. So 6500
            // gives 6, and Math.Truncate below leaves 6. The arrival time uses the current
            // culture's short date and time format.
            string strMessageArrival = pMessage.ArrivalTime.ToString("g");

            // Each variable value passes through EncodeElementValue. The fixed tags, the ? and &
            // separators and the base URL are left as written.
            string strControlRec = $"{TargetNotifcationUrl}?ver=1.0&caller=" + 
                @"<ControlRecord><System>Cisco Voicemail</System>" +
                $"<Machine>{EncodeElementValue(CxNServerNamePair)}</Machine>" +
                $"<Userid>{EncodeElementValue(pMessage.RecipientAlias)}</Userid>" +
                "</ControlRecord>" +
                "&data=<SMSData><AdjData><TemplateCode>ADFMCVoiceMail</TemplateCode>" +
                $"<DeviceNumber>{EncodeElementValue(pMessage.RecipientExtension)}</DeviceNumber>" +
                "<Personalizers>" +
                $"<MessageSubject>{EncodeElementValue(pMessage.Subject)}</MessageSubject>" +
                $"<MessageArrivalTime>{EncodeElementValue(strMessageArrival)}</MessageArrivalTime>" +
                $"<MessageDuration>{Math.Truncate(decMessageLengthInSeconds)} seconds</MessageDuration>" +
                $"<UnseenMessageCount>{iMessageCount}</UnseenMessageCount>" +
                @"<CallbackNote>Please dial 555-555-0100 to listen to it</CallbackNote></Personalizers>" +
                "</AdjData></SMSData>";

            // Assigning the field changes the caller's object; ref is not needed for that.
            pMessage.XmlToSend = strControlRec;
        }

        /// <summary>
        /// Escapes a value for use as XML element text inside a URL query parameter
        /// </summary>
        private static string EncodeElementValue(string pValue)
        {
            // Null becomes empty. The text is XML-escaped and then percent-encoded, so "A&B"
            // becomes "A&amp;B" and then "A%26amp%3BB".
            return Uri.EscapeDataString(SecurityElement.Escape(pValue ?? string.Empty));
        }
    }
}
