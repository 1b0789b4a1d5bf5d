/*
 * xUnit tests for DirectSqlQueryProxy and its helpers, run against the fixture's Tests database
 * with its three Items rows and ItemsAbove procedure. Each test reads through the proxy and checks
 * what it builds: JSON rows and totalCount, nulls and dates, scalar conversion, stored procedure
 * name forms, batches, database errors, column mapping, Parameter's DECLARE text and console
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Json;
using System.Threading;
using IxviDor.QueryProxy;
using Xunit;

namespace NormeTix.Tests
{
    [Collection("SqlServer")]
    public class QueryProxyTests
    {
        private readonly SqlServerFixture sqlServer;
        private readonly DirectSqlQueryProxy proxy;

        public QueryProxyTests(SqlServerFixture sqlServer)
        {
            this.sqlServer = sqlServer;
            // The connection string is supplied through a lambda, so it is read from the fixture's
            // current port whenever the proxy asks for it.
            proxy = new DirectSqlQueryProxy(() => sqlServer.ConnectionString(), "tests");
        }

        [Fact]
        public void SelectReturnsRowsAsJsonWithNullsDatesAndTotalCount()
        {
            // Every row has Total 3 under the alias __RowCount, and ids 1 to 3 all pass @min 1, so
            // totalCount and the row count both come to 3; the alias itself stays out of the row
            // JSON.
            var result = proxy.Select("SELECT Id, Name, Note, Created, Total AS __RowCount FROM Items WHERE Id >= @min ORDER BY Id", new Parameter("@min", 1));

            Assert.Equal(3, (long)result["totalCount"]);
            Assert.Equal(3, result["rows"].Count);
            Assert.Equal("{\"Id\":1,\"Name\":\"one\",\"Note\":null,\"Created\":\"2020-01-02T03:04:05\"}", result["rows"][0].ToString());
            Assert.True((bool)result["success"]);
            Assert.Equal(0, proxy.Select("SELECT Id FROM Items WHERE Id > @min", new Parameter("@min", 9))["rows"].Count);
        }

        [Fact]
        public void FirstOrDefaultReturnsTheFirstRowOrNull()
        {
            Assert.Equal("two", (string)proxy.FirstOrDefault("SELECT Name FROM Items WHERE Id = @id", new Parameter("@id", 2))["Name"]);
            Assert.Null(proxy.FirstOrDefault("SELECT Name FROM Items WHERE Id = @id", new Parameter("@id", 9)));
        }

        [Fact]
        public void ScalarConvertsTheFirstValue()
        {
            Assert.Equal(3, proxy.Scalar<int>("SELECT COUNT(0) FROM Items"));
            // Only 'two' and 'three' match t%, so MAX(Id) is 3, returned converted to the text
            // "3".
            Assert.Equal("3", proxy.Scalar<string>("SELECT MAX(Id) FROM Items WHERE Name LIKE @name", new Parameter("@name", "t%")));
            // An empty result set, and a NULL from MAX over no rows, both come back as int's
            // default 0.
            Assert.Equal(0, proxy.Scalar<int>("SELECT Id FROM Items WHERE Id > 9"));
            Assert.Equal(0, proxy.Scalar<int>("SELECT MAX(Id) FROM Items WHERE Id > 9"));
            Assert.Null(proxy.Scalar(typeof(string), "SELECT Note FROM Items WHERE Id = 1"));
        }

        [Fact]
        public void ExecuteReturnsRowsAffected()
        {
            // Setting Total to itself leaves the shared rows unchanged for other tests; ids 2 and
            // 3 pass @min 2, so 2 rows are affected.
            Assert.Equal(2, proxy.Execute("UPDATE Items SET Total = Total WHERE Id >= @min", new Parameter("@min", 2)));
        }

        [Fact]
        public void CallStoredProcedureReturnsItsRows()
        {
            // ItemsAbove returns ids above @min, so @min 1 gives ids 2 and 3 with only the
            // procedure's Id and Name columns.
            var result = proxy.CallStoredProcedure("ItemsAbove", new Parameter("@min", 1));

            Assert.Equal("[{\"Id\":2,\"Name\":\"two\"},{\"Id\":3,\"Name\":\"three\"}]", result["rows"].ToString());
            // The name is also accepted with a dbo. prefix or a trailing {0} placeholder, still
            // yielding the same two rows.
            Assert.Equal(2, proxy.CallStoredProcedure("dbo.ItemsAbove", new Parameter("@min", 1))["rows"].Count);
            Assert.Equal(2, proxy.CallStoredProcedure("ItemsAbove {0}", new Parameter("@min", 1))["rows"].Count);
        }

        [Fact]
        public void BatchRunsEachKindOfQueryInTurn()
        {
            // Results come back in the order added: MAX(Id) 3, one row updated, the row for id 3,
            // ItemsAbove with @min 2 yielding only id 3, and a Scalar item made from QueryType
            // rather than AddScalar.
            var batch = new QueryBatch();
            batch.AddScalar<int>("SELECT MAX(Id) FROM Items");
            batch.Add(new QueryParameterPair(QueryType.NonQuery, "UPDATE Items SET Total = Total WHERE Id = @id", new Parameter("@id", 1)));
            batch.Add(new QueryParameterPair(QueryType.Select, "SELECT Name FROM Items WHERE Id = 3"));
            batch.Add(new QueryParameterPair(QueryType.StoredProcedure, "[dbo].[ItemsAbove]", new Parameter("@min", 2)));
            batch.Add(new QueryParameterPair(QueryType.Scalar, "SELECT MAX(Id) FROM Items"));

            var results = proxy.Batch(batch);

            Assert.Equal(3, (int)results[0]);
            Assert.Equal(1, (int)results[1]);
            Assert.Equal("three", (string)results[2]["rows"][0]["Name"]);
            Assert.Equal(1, results[3]["rows"].Count);
            Assert.Equal(3, (int)results[4]);
            Assert.Throws<ArgumentException>(() => proxy.Batch());
        }

        [Fact]
        public void AFailingStatementThrowsTheDatabasesMessage()
        {
            // The server runs statements on SQLite, so the SqlException carries SQLite's no such
            // table text.
            var error = Assert.Throws<SqlException>(() => proxy.Select("SELECT * FROM Missing"));
            Assert.Contains("no such table: Missing", error.Message);
            Assert.Throws<SqlException>(() => proxy.CallStoredProcedure("Missing"));
            Assert.Throws<ArgumentException>(() => proxy.Execute("", new Parameter[0]));
        }

        [Fact]
        public void ReadResultMapsFieldsAndLeavesOutDoubleUnderscoreColumns()
        {
            using (var connection = proxy.CreateConnection())
            using (var command = new SqlCommand("SELECT Id, Name AS __Hidden, Note FROM Items WHERE Id = 2", connection))
            using (var reader = command.ExecuteReader())
            {
                // The map renames Note to note and the __Hidden column is dropped; with no
                // __RowCount column the result has no totalCount key.
                var result = SqlQueryProxy.ReadResult(reader, new Dictionary<string, string> { { "Note", "note" } });

                Assert.Equal("[{\"Id\":2,\"note\":\"b\"}]", result["rows"].ToString());
                Assert.False(result.ContainsKey("totalCount"));
            }
        }

        [Fact]
        public void ParameterToStringDeclaresTheValueAndMasksWhenAsked()
        {
            // Single quotes in text are doubled, a null value is declared VARCHAR NULL, and Masked
            // shows asterisks instead of the value.
            Assert.Equal("DECLARE @name NVARCHAR = 'a''b'", new Parameter("@name", "a'b").ToString());
            Assert.Equal("DECLARE @id INT = 5", new Parameter("@id", 5).ToString());
            Assert.Equal("DECLARE @on DATETIME = '2020-01-02T03:04:05'", new Parameter("@on", new DateTime(2020, 1, 2, 3, 4, 5)).ToString());
            Assert.Equal("DECLARE @none VARCHAR = NULL", new Parameter("@none", null).ToString());
            Assert.Equal("DECLARE @password NVARCHAR = ******", new Parameter("@password", "secret", ParameterFlags.Masked).ToString());
        }

        [Fact]
        public void ToJsonConvertsPrimitives()
        {
            Assert.Null(SqlQueryProxy.ToJson(DBNull.Value));
            Assert.Equal("\"2020-01-02T03:04:05\"", SqlQueryProxy.ToJson(new DateTime(2020, 1, 2, 3, 4, 5)).ToString());
            Assert.Equal("true", SqlQueryProxy.ToJson(true).ToString());
            Assert.Throws<NotImplementedException>(() => SqlQueryProxy.ToJson(Guid.Empty));
        }

        [Fact]
        public void ConsoleLoggerWritesFormattedLinesInOrder()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                ConsoleLogger.Write("a{0}", 1);
                // This format has an unmatched brace yet is written literally, so the expected
                // output is a1 followed by {0 and a newline.
                ConsoleLogger.WriteLine("{0", 2);
                // The loop waits up to 100 times 20 ms, about two seconds, for the logger's text
                // to reach the writer.
                for (var i = 0; i < 100 && output.ToString().Length < 5; i++)
                    Thread.Sleep(20);
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("a1{0" + Environment.NewLine, output.ToString());
        }
    }
}
