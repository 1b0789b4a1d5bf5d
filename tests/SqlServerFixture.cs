/*
 * Shared xUnit fixture: one SqlServer instance per test collection, seeded from NormeTix.sql and a
 * small Tests script and listening on a port the OS picks. Classes in the "SqlServer" collection
 * receive it through their constructor and build connection strings from its Port. Parallel test
 * runs are turned off for the whole assembly, so tests sharing these databases run one at a time.
 */
using System;
using System.IO;
using NormeTix.SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeTix.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port with a temporary data folder,
    /// holding the NormeTix schema and a Tests database.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        public const string Password = "Secret1";
        /// <summary>
        /// A new GUID-named folder under the temp path keeps each run's database files apart.
        /// </summary>
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly SqlServer server;

        public SqlServerFixture()
        {
            server = new SqlServer(dataFolder, "sa", Password);
            server.RunScript("NormeTix", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NormeTix.sql")));
            server.RunScript("Tests", @"
CREATE TABLE Items (Id INT PRIMARY KEY, Name NVARCHAR(50), Note NVARCHAR(50), Created DATETIME, Total BIGINT);
INSERT INTO Items VALUES (1, 'one', NULL, '2020-01-02 03:04:05', 3), (2, 'two', 'b', NULL, 3), (3, 'three', 'c', NULL, 3);
GO
CREATE PROCEDURE [dbo].[ItemsAbove] @min INT AS SELECT Id, Name FROM Items WHERE Id > @min");
            // Port 0 lets the OS choose a free port; Start returns the one actually bound.
            Port = server.Start(0);
        }

        public int Port { get; private set; }

        public string ConnectionString(string database = "Tests", string password = Password)
        {
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=sa;Password={2}", Port, database, password);
        }

        public void Dispose()
        {
            server.Stop();
            try
            {
                // An IOException while deleting the folder is swallowed, leaving it behind rather
                // than failing teardown.
                Directory.Delete(dataFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
