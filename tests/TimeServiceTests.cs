/*
 * Integration tests for the query service and its settings tools. TimeServiceTests hosts the
 * service over BasicHttpBinding on a free loopback port for each test, registers the fixture's
 * database under the client id "tests", and calls it through the client: selects, executes, stored
 * procedures, batches, status and error replies, plus the installer, the config-backed Settings
 * and the executable's exit code. SettingsFormTests drives the Windows Forms connection-string
 * editor and settings form through their data bindings and checks what reaches the config file.
 * Both classes are in the SqlServer collection, so xUnit does not run them in parallel, which
 * matters because they change the same config and Settings.Current.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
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
            // Port 0 lets the operating system pick a free port; it is read back and the listener
            // stopped so the host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = string.Format("http://localhost:{0}/IxviDor/QueryService", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();

            // Only "tests" is registered, which the error test relies on when it asks for
            // "unknown".
            var connectionStrings = new List<ClientConnectionString> { new ClientConnectionString("tests", sqlServer.ConnectionString()) };
            host = new QueryServiceHost(typeof(QueryService), connectionStrings, new Uri(url));
            OnThreadOfItsOwn(host.Open);
            client = new QueryServiceClient(new BasicHttpBinding(), new EndpointAddress(url));
        }

        public void Dispose()
        {
            client.Close();
            OnThreadOfItsOwn(host.Close);
        }

        /// <summary>
        /// Mono's ServiceHost.Open leaves a TransactionScope on its thread that Close completes,
        /// which fails any later SqlConnection.Open there: a test thread must not hold it.
        /// </summary>
        internal static void OnThreadOfItsOwn(ThreadStart action)
        {
            var thread = new Thread(action);
            thread.Start();
            thread.Join();
        }

        [Fact]
        public void SelectReturnsJsonRows()
        {
            var result = client.Select("tests", "SELECT Name FROM Items WHERE Id = @id", new[] { new Parameter("@id", 2) });

            Assert.True(result.Success, result.Error);
            // The JSON holds a rows array keyed by column name and a success flag; the row with Id
            // 2 is expected to be named "two".
            Assert.Equal("{\"rows\":[{\"Name\":\"two\"}],\"success\":true}", result.JsonResult);
        }

        [Fact]
        public void ExecuteReturnsRowsAffected()
        {
            // The upper-case "TESTS" still resolves, so client ids match without regard to case;
            // the update touches every row and three are expected.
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
            // Each pair carries its own query type and parameters, and results come back in item
            // order.
            var result = client.Batch("tests", new[]
            {
                new QueryParameterPair(QueryType.NonQuery, "UPDATE Items SET Total = Total WHERE Id = 1"),
                new QueryParameterPair(QueryType.Select, "SELECT Id FROM Items WHERE Id = 1"),
                new QueryParameterPair(QueryType.StoredProcedure, "ItemsAbove", new Parameter("@min", 0)),
            });

            Assert.Equal(new[] { true, true, true }, result.Results.Select(r => r.Success));
            // Only the first item is a non-query, so its RowsAffected is checked; the WHERE clause
            // limits it to one row.
            Assert.Equal(1, result.Results[0].RowsAffected);
        }

        [Fact]
        public void StatusReturnsTheSqlAndServiceVersions()
        {
            var status = client.Status("tests");

            Assert.Null(status.Error);
            // SqlVersion is expected to contain the SQLite library version, and ServiceVersion the
            // service assembly's version.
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
            // An empty query comes back as an error naming the query rather than as a fault thrown
            // through the client.
            Assert.Contains("query", empty.Error);
            Assert.Contains("Unknown clientId", client.Status("unknown").Error);
        }

        [Fact]
        public void TheInstallerNamesTheService()
        {
            // Single requires exactly one ServiceInstaller among the installers.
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
            // The config is read after the first Save, while "saved" is present; the second Save
            // restores the file for other tests, but this object keeps the earlier snapshot.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            settings.ConnectionStrings.RemoveAt(settings.ConnectionStrings.Count - 1);
            settings.Save();

            Assert.Equal(new[] { "tests", "saved" }, config.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>().Select(c => c.Name));
            // "Integrated Security=true" in the saved string is read back as Windows security.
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
                // Reading all output before WaitForExit stops a full pipe from blocking the child
                // while this thread waits for it.
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();

                Assert.NotEqual(0, program.ExitCode);
                Assert.Contains("/unknown", output);
            }
        }
    }
}

namespace NormeTix.Tests
{
    [Collection("SqlServer")]
    public class SettingsFormTests
    {
        private readonly SqlServerFixture sqlServer;

        public SettingsFormTests(SqlServerFixture sqlServer)
        {
            this.sqlServer = sqlServer;
        }

        static Control Find(Control parent, string name)
        {
            // Nested controls are searched too, and Single fails the test unless exactly one
            // control has that name.
            return parent.Controls.Find(name, true).Single();
        }

        static void Edit(Control parent, string name, string text)
        {
            var control = Find(parent, name);
            control.Text = text;
            // WriteValue pushes the text to the bound object now, instead of waiting for the
            // binding's usual trigger such as leaving the control.
            foreach (Binding binding in control.DataBindings)
                binding.WriteValue();
        }

        static bool TestConnection(string test, string connectionString, out string error)
        {
            // Reflection writes out parameters back into the argument array, so the error is read
            // from the second slot after Invoke.
            var arguments = new object[] { connectionString, null };
            // The connection checks are private instance methods, found by name so the test can
            // call them on a new editor.
            var passed = (bool)typeof(ConnectionStringEditor).GetMethod(test, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ConnectionStringEditor(), arguments);
            error = (string)arguments[1];
            return passed;
        }

        [Fact]
        public void TheEditorEditsAConnectionStringThroughItsBindings()
        {
            var connectionString = new ClientConnectionString("old", "Data Source=db;Initial Catalog=A;User ID=u;Password=p");
            using (var form = new Form())
            {
                var editor = new ConnectionStringEditor { ClientConnectionString = connectionString };
                var nameTextBox = new TextBox();
                editor.BindNameTextBox(nameTextBox);
                form.Controls.Add(editor);
                form.Controls.Add(nameTextBox);
                // Showing the form gives the controls a binding context, so their bindings are
                // live before the edits.
                form.Show();

                Edit(form, "sqlServerComboBox", "server");
                Edit(form, "sqlPortTextBox", "1500");
                Edit(form, "sqlDatabaseTextBox", "B");
                Edit(form, "sqlUserTextBox", "v");
                Edit(form, "sqlPasswordTextBox", "q");
                nameTextBox.Text = "new";
                nameTextBox.DataBindings[0].WriteValue();

                Assert.Equal("new", connectionString.Name);
                // The port follows the server after a comma, and with SQL logins Integrated
                // Security=False comes before the user and password.
                Assert.Equal("Data Source=server,1500;Initial Catalog=B;Integrated Security=False;User ID=v;Password=q", connectionString.GetConnectionString());

                var windowsAuthentication = (CheckBox)Find(form, "sqlWindowsAuthCheckBox");
                windowsAuthentication.Checked = true;
                windowsAuthentication.DataBindings[0].WriteValue();

                Assert.True(connectionString.UseWindowsSecurity);
                // With Windows authentication on, the user and password boxes are disabled.
                Assert.False(Find(form, "sqlUserTextBox").Enabled);
                Assert.False(Find(form, "sqlPasswordTextBox").Enabled);
            }
        }

        [Fact]
        public void TheEditorsConnectionTestNeedsTheNormeTixSchemaAndTheRightPassword()
        {
            string error;
            // Both checks pass on the NormeTix database; on Tests the plain check passes but the
            // NormeTix check fails because the DbConfig table is absent.
            Assert.True(TestConnection("TestSqlConnection", sqlServer.ConnectionString("NormeTix"), out error), error);
            Assert.True(TestConnection("TestNormeTixSqlConnection", sqlServer.ConnectionString("NormeTix"), out error), error);

            Assert.True(TestConnection("TestSqlConnection", sqlServer.ConnectionString("Tests"), out error), error);
            Assert.False(TestConnection("TestNormeTixSqlConnection", sqlServer.ConnectionString("Tests"), out error));
            Assert.Contains("no such table: DbConfig", error);

            // A wrong password fails the login itself, and the error carries the server's login
            // message.
            Assert.False(TestConnection("TestSqlConnection", sqlServer.ConnectionString("NormeTix", "wrong"), out error));
            Assert.Contains("Login failed for user 'sa'", error);
        }

        [Fact]
        public void TheSettingsFormSavesAnEditedConnectionStringAndUrl()
        {
            var settings = Settings.Current;
            var url = settings.IxviDorUrl;
            var edited = settings.ConnectionStrings.Single(c => c.Name == "tests");
            try
            {
                using (var form = new SettingsForm())
                {
                    form.Show();
                    ((ListBox)Find(form, "connectionStringsListBox")).SelectedItem = edited;
                    Edit(form, "nameTextBox", "edited");
                    Edit(form, "sqlDatabaseTextBox", "NormeTix");
                    Find(form, "ixviDorUrlTextBox").Text = "http://localhost:8735/IxviDor";
                    ((Button)Find(form, "saveButton")).PerformClick();
                }

                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // The saved string is parsed back to confirm the database edit reached the config
                // under the new name.
                Assert.Equal("NormeTix", new ClientConnectionString("edited", config.ConnectionStrings.ConnectionStrings["edited"].ConnectionString).Database);
                Assert.Equal("http://localhost:8735/IxviDor", config.AppSettings.Settings["IxviDorUrl"].Value);
            }
            finally
            {
                // Restores the shared entry and URL and saves, so the config is left as other
                // tests expect even if an assertion above failed.
                edited.Name = "tests";
                edited.Database = "Tests";
                settings.IxviDorUrl = url;
                settings.Save();
            }
        }
    }
}
