/*
 * Windows service that hosts QueryService in a QueryServiceHost built from Settings.Current;
 * OnStart and OnStop delegate to Open and Close, which the console mode in Program also calls
 * directly.
 */
using System;
using System.ServiceProcess;
using IxviDor.QueryService;

namespace NormeTix.Time.Service
{
    public class QueryHostService : ServiceBase
    {
        private QueryServiceHost host;

        public QueryHostService()
        {
            ServiceName = "NormeTix.Time.Service Host";
        }

        public void Open()
        {
            host = new QueryServiceHost(typeof(QueryService), Settings.Current.ConnectionStrings, new Uri(Settings.Current.IxviDorUrl));
            host.Open();
        }

        public void Close()
        {
            if (host != null)
                host.Close();
            // Clearing the field makes a second Close do nothing.
            host = null;
        }

        protected override void OnStart(string[] args)
        {
            Open();
        }

        protected override void OnStop()
        {
            Close();
        }
    }
}
