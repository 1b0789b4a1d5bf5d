/*
 * Command-line example client: it requires /url, /domain and exactly one quoted SQL argument. It
 * connects to the query service over basic HTTP, prints the domain's status or its error, then
 * prints the SELECT result as JSON or its error.
 */
using System;
using System.ServiceModel;
using IxviDor.QueryProxy;
using NormeTix.Support;

namespace IxviDor.Examples
{
    /// <summary>
    /// Example: QueryClient.exe /url=http://localhost:8733/IxviDor/QueryService /domain=normetix "SELECT * FROM DbConfig"
    /// </summary>
    public class Program : CommandLineProgram
    {
        public static int Main()
        {
            return Run<Program>();
        }

        public override void Run(CommandLine commandLine)
        {
            string url, domain;
            // A missing property, or any number of arguments other than one, gives exit code 1
            // with the usage text.
            if (!commandLine.Properties.TryGetValue("url", out url) || !commandLine.Properties.TryGetValue("domain", out domain) || commandLine.Arguments.Count != 1)
                throw new CommandLineException(1, "Usage: QueryClient.exe /url=SERVICE_URL /domain=CLIENT_DOMAIN \"SELECT ...\"");

            using (var client = new QueryServiceClient(new BasicHttpBinding(), new EndpointAddress(url)))
            {
                try
                {
                    // The status is only printed; an error in it does not stop the Select from
                    // being sent.
                    var status = client.Status(domain);
                    Console.WriteLine(status.Error ?? string.Format("SQL: {0}, service: {1}", status.SqlVersion, status.ServiceVersion));

                    // The statement is sent as given, with an empty parameter array.
                    var result = client.Select(domain, commandLine.Arguments[0], new Parameter[0]);
                    Console.WriteLine(result.Success ? result.JsonResult : result.Error);
                }
                catch
                {
                    // A faulted channel can't be closed: abort it, so the call's own error is the one shown.
                    client.Abort();
                    throw;
                }
            }
        }
    }
}
