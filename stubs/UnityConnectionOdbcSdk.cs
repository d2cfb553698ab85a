// Stand-in for the voice-mail server's database library (Cisco.UnityConnection.OdbcSdk) and the
// Informix provider under it: neither is served here and the server can't be had. Own code written
// from the program's calls. It runs the program's SQL for real on SQLite files: the server name
// names a folder, and database X is the file x.db3 in it.
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using IBM.Data.Informix;
using Microsoft.Data.Sqlite;

namespace Cisco.UnityConnection.OdbcSdk
{
    /// <summary>
    /// Outcome of one call; ErrorDetails says what failed.
    /// </summary>
    public class DatabaseCallResult
    {
        public bool Successful;
        public string ErrorDetails = "";

        public override string ToString()
        {
            return Successful ? "Successful" : "Failed: " + ErrorDetails;
        }
    }

    /// <summary>
    /// The connection to one database file, with the other databases that its queries name
    /// attached beside it.
    /// </summary>
    public class UnityConnectionDatabaseInterfaceInformixAdoNet
    {
        internal SqliteConnection Connection;

        public UnityConnectionDatabaseInterfaceInformixAdoNet(string pApplicationName)
        {
        }

        internal void Open(string pDatabaseFile)
        {
            Close();
            Connection = new SqliteConnection($"Data Source={pDatabaseFile};Mode=ReadWrite");
            Connection.Open();
        }

        internal void Close()
        {
            Connection?.Dispose();
            Connection = null;
        }
    }

    public class UnityConnectionServerOdbcSdk : IDisposable
    {
        /// <summary>
        /// "database:table" names a table of another database of the same server.
        /// </summary>
        private static readonly Regex OtherDatabaseTable = new Regex(@"(\w+):(\w+)");

        private readonly UnityConnectionDatabaseInterfaceInformixAdoNet _database;
        private string _serverFolder;
        private string _activeDatabase;

        public UnityConnectionServerOdbcSdk(string pApplicationName, string pApplicationVersion, UnityConnectionDatabaseInterfaceInformixAdoNet pDatabaseInterface)
        {
            _database = pDatabaseInterface;
        }

        /// <summary>
        /// Connects to the directory database, unitydirdb, of the server; the login and password
        /// are not checked.
        /// </summary>
        public DatabaseCallResult LoginDatabaseBlocking(string pServerName, string pLogin, string pPassword)
        {
            _serverFolder = pServerName;
            return ChangeActiveDatabase("unitydirdb");
        }

        public DatabaseCallResult UpdateDatabaseName(string pDatabaseName)
        {
            return ChangeActiveDatabase(pDatabaseName);
        }

        /// <summary>
        /// The queries that follow run on that database.
        /// </summary>
        public DatabaseCallResult ChangeActiveDatabase(string pDatabaseName)
        {
            var strFile = DatabaseFile(pDatabaseName);
            if (!File.Exists(strFile))
            {
                return new DatabaseCallResult { ErrorDetails = $"no database {pDatabaseName} at {strFile}" };
            }
            _database.Open(strFile);
            _activeDatabase = pDatabaseName;
            return new DatabaseCallResult { Successful = true };
        }

        /// <summary>
        /// Hands out null when the query fails, as the callers' null checks expect. pReserved is not
        /// used here.
        /// </summary>
        public DatabaseCallResult FillDataTableBlocking(string pSql, out DataTable pDataTable, bool pReserved = false, params object[] pParameters)
        {
            pDataTable = new DataTable();
            try
            {
                using (var oCommand = CreateCommand(pSql, pParameters))
                using (var oReader = oCommand.ExecuteReader())
                {
                    pDataTable.Load(oReader);
                }
            }
            catch (Exception oException)
            {
                pDataTable = null;
                return new DatabaseCallResult { ErrorDetails = oException.Message };
            }
            return new DatabaseCallResult { Successful = true };
        }

        /// <summary>
        /// Hands out the reader, null when the query fails.
        /// </summary>
        public DatabaseCallResult FillDataReaderInformix(string pSql, out IfxDataReader pDataReader)
        {
            pDataReader = null;
            try
            {
                pDataReader = new IfxDataReader(CreateCommand(pSql, new object[0]).ExecuteReader());
            }
            catch (Exception oException)
            {
                return new DatabaseCallResult { ErrorDetails = oException.Message };
            }
            return new DatabaseCallResult { Successful = true };
        }

        public void Disconnect()
        {
            _database.Close();
        }

        public void Dispose()
        {
            Disconnect();
        }

        public override string ToString()
        {
            return $"{_serverFolder} [{_activeDatabase}]";
        }

        private string DatabaseFile(string pDatabaseName)
        {
            return Path.Combine(_serverFolder, pDatabaseName.ToLowerInvariant() + ".db3");
        }

        /// <summary>
        /// Attaches each database that the SQL names as "database:table" and reads it as
        /// database.table; each '?' takes the next parameter in order.
        /// </summary>
        private SqliteCommand CreateCommand(string pSql, object[] pParameters)
        {
            if (_database.Connection == null)
            {
                throw new InvalidOperationException("not connected");
            }
            var oCommand = _database.Connection.CreateCommand();
            var strSql = OtherDatabaseTable.Replace(pSql, oMatch =>
            {
                var strDatabase = oMatch.Groups[1].Value.ToLowerInvariant();
                Attach(strDatabase);
                return $"{strDatabase}.{oMatch.Groups[2].Value}";
            });

            var oSql = new StringBuilder();
            int iParameter = 0;
            foreach (var cSql in strSql)
            {
                if (cSql != '?')
                {
                    oSql.Append(cSql);
                    continue;
                }
                oSql.Append("@p" + iParameter);
                oCommand.Parameters.AddWithValue("@p" + iParameter, pParameters[iParameter]);
                iParameter++;
            }
            oCommand.CommandText = oSql.ToString();
            return oCommand;
        }

        private void Attach(string pDatabaseName)
        {
            using (var oCommand = _database.Connection.CreateCommand())
            {
                oCommand.CommandText = "SELECT COUNT(*) FROM pragma_database_list WHERE name = @name";
                oCommand.Parameters.AddWithValue("@name", pDatabaseName);
                if ((long)oCommand.ExecuteScalar() > 0)
                {
                    return;
                }
                var strFile = DatabaseFile(pDatabaseName);
                if (!File.Exists(strFile))
                {
                    throw new InvalidOperationException($"no database {pDatabaseName} at {strFile}");
                }
                oCommand.CommandText = $"ATTACH DATABASE @file AS {pDatabaseName}";
                oCommand.Parameters.AddWithValue("@file", strFile);
                oCommand.ExecuteNonQuery();
            }
        }
    }
}
