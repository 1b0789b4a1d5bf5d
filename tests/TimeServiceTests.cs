using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using IxviDor.QueryProxy;
using IxviDor.QueryService;
using Mono.Data.Sqlite;
using NormeTix.Time.Service;
using Xunit;

namespace NormeTix.Tests
{
    [Collection("SqlServer")]
    public class TimeServiceTests : IDisposable
    {
        private readonly QueryServiceHost host;
        private readonly QueryServiceClient client;

        public TimeServiceTests(SqlServerFixture sqlServer)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = string.Format("http://localhost:{0}/IxviDor/QueryService", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();

            var connectionStrings = new List<ClientConnectionString> { new ClientConnectionString("tests", sqlServer.ConnectionString()) };
            host = new QueryServiceHost(typeof(QueryService), connectionStrings, new Uri(url));
            host.Open();
            client = new QueryServiceClient(new BasicHttpBinding(), new EndpointAddress(url));
        }

        public void Dispose()
        {
            client.Close();
            host.Close();
        }

        [Fact]
        public void SelectReturnsJsonRows()
        {
            var result = client.Select("tests", "SELECT Name FROM Items WHERE Id = @id", new[] { new Parameter("@id", 2) });

            Assert.True(result.Success, result.Error);
            Assert.Equal("{\"rows\":[{\"Name\":\"two\"}],\"success\":true}", result.JsonResult);
        }

        [Fact]
        public void ExecuteReturnsRowsAffected()
        {
            Assert.Equal(3, client.Execute("TESTS", "UPDATE Items SET Total = Total", new Parameter[0]).RowsAffected);
        }

        [Fact]
        public void CallStoredProcedureReturnsRows()
        {
            var result = client.CallStoredProcedure("tests", "ItemsAbove", new[] { new Parameter("@min", 2) });

            Assert.True(result.Success, result.Error);
            Assert.Contains("\"Name\":\"three\"", result.JsonResult);
        }

        [Fact]
        public void BatchReturnsOneResultPerItem()
        {
            var result = client.Batch("tests", new[]
            {
                new QueryParameterPair(QueryType.NonQuery, "UPDATE Items SET Total = Total WHERE Id = 1"),
                new QueryParameterPair(QueryType.Select, "SELECT Id FROM Items WHERE Id = 1"),
                new QueryParameterPair(QueryType.StoredProcedure, "ItemsAbove", new Parameter("@min", 0)),
            });

            Assert.Equal(new[] { true, true, true }, result.Results.Select(r => r.Success));
            Assert.Equal(1, result.Results[0].RowsAffected);
        }

        [Fact]
        public void StatusReturnsTheSqlAndServiceVersions()
        {
            var status = client.Status("tests");

            Assert.Null(status.Error);
            Assert.Contains(SqliteConnection.SQLiteVersion, status.SqlVersion);
            Assert.Equal(typeof(QueryService).Assembly.GetName().Version.ToString(), status.ServiceVersion);
        }

        [Fact]
        public void AnUnknownClientDomainOrAnEmptyQueryComesBackInError()
        {
            var unknown = client.Select("unknown", "SELECT 1", new Parameter[0]);
            var empty = client.Execute("tests", "", new Parameter[0]);

            Assert.False(unknown.Success);
            Assert.Contains("Unknown clientId", unknown.Error);
            Assert.False(empty.Success);
            Assert.Contains("query", empty.Error);
            Assert.Contains("Unknown clientId", client.Status("unknown").Error);
        }

        [Fact]
        public void TheInstallerNamesTheService()
        {
            var installer = new QueryHostServiceInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(new QueryHostService().ServiceName, installer.ServiceName);
        }

        [Fact]
        public void SettingsReadTheConfigAndSaveWritesItBack()
        {
            var settings = Settings.Current;
            Assert.Equal("http://localhost:8734/IxviDor/QueryService", settings.IxviDorUrl);
            Assert.Equal(14331, settings.ConnectionStrings.Single(c => c.Name == "tests").Port);

            settings.ConnectionStrings.Add(new ClientConnectionString("saved", "Data Source=db,1500;Initial Catalog=Saved;Integrated Security=true"));
            settings.Save();
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            settings.ConnectionStrings.RemoveAt(settings.ConnectionStrings.Count - 1);
            settings.Save();

            Assert.Equal(new[] { "tests", "saved" }, config.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>().Select(c => c.Name));
            Assert.True(new ClientConnectionString("saved", config.ConnectionStrings.ConnectionStrings["saved"].ConnectionString).UseWindowsSecurity);
            Assert.Equal(settings.IxviDorUrl, config.AppSettings.Settings["IxviDorUrl"].Value);
        }

        [Fact]
        public void ProgramReturnsNonZeroForAnUnknownSwitch()
        {
            var start = new ProcessStartInfo("mono", "NormeTix.Time.Service.exe /unknown")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var program = Process.Start(start))
            {
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();

                Assert.NotEqual(0, program.ExitCode);
                Assert.Contains("/unknown", output);
            }
        }
    }
}
