// Stand-in for Microsoft SQL Server: accepts TDS connections on 127.0.0.1 and keeps one SQLite file
// per database name in its data folder; SQLite does the real work.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace NormeTix.SqlServerStandIn
{
    public class SqlServer
    {
        private readonly string dataFolder;
        private TcpListener listener;

        public SqlServer(string dataFolder, string user, string password)
        {
            this.dataFolder = dataFolder;
            User = user;
            Password = password;
            Directory.CreateDirectory(dataFolder);
        }

        public string User { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// Opens the database's file, or returns null when the database has no file.
        /// </summary>
        public SqliteConnection Open(string database, bool create = false)
        {
            var path = Path.Combine(dataFolder, database + ".db");
            if (database.Length == 0)
                path = ":memory:";
            else if (!create && !File.Exists(path))
                return null;

            var connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Creates the database from a script (batches split by GO lines) when it has no file yet.
        /// </summary>
        public void RunScript(string database, string script)
        {
            var connection = Open(database);
            if (connection != null)
            {
                connection.Dispose();
                return;
            }

            using (connection = Open(database, true))
                foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0)
                        TdsSession.Execute(connection, batch, TdsSession.NoParameters, new TdsWriter(), false);
        }

        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
