// Stand-in for Microsoft SQL Server (which can't be had here): starts the TDS listener with the
// settings of its command line, e.g. /port=14330 /data=data /user=sa /password=... /database=NormeTix /script=NormeTix.sql
using System;
using System.IO;
using System.Threading;
using NormeTix.Support;

namespace NormeTix.SqlServerStandIn
{
    public class Program : CommandLineProgram
    {
        public static int Main()
        {
            return Run<Program>();
        }

        public override void Run(CommandLine commandLine)
        {
            var server = new SqlServer(Property(commandLine, "data", "data"), Property(commandLine, "user", "sa"), Property(commandLine, "password", ""));
            var script = Property(commandLine, "script", null);
            if (script != null)
                server.RunScript(Property(commandLine, "database", "NormeTix"), File.ReadAllText(script));

            var port = server.Start(int.Parse(Property(commandLine, "port", "1433")));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        static string Property(CommandLine commandLine, string key, string defaultValue)
        {
            string value;
            return commandLine.Properties.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
