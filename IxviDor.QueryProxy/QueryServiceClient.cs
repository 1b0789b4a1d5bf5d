namespace IxviDor.QueryProxy {
    using System.Linq;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class QueryServiceClient : System.ServiceModel.ClientBase<IxviDor.QueryProxy.IQueryService>, IxviDor.QueryProxy.IQueryService {
        
        public QueryServiceClient() {
        }
        
        public QueryServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public QueryServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public QueryServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public QueryServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public IxviDor.QueryProxy.QueryResult Select(string clientDomain, string query, System.Collections.Generic.IEnumerable<IxviDor.QueryProxy.Parameter> parameters) {
            return base.Channel.Select(clientDomain, query, parameters.ToArray());
        }

        public IxviDor.QueryProxy.QueryResult Execute(string clientDomain, string statement, System.Collections.Generic.IEnumerable<IxviDor.QueryProxy.Parameter> parameters) {
            return base.Channel.Execute(clientDomain, statement, parameters.ToArray());
        }

        public IxviDor.QueryProxy.QueryResult CallStoredProcedure(string clientDomain, string procedureName, System.Collections.Generic.IEnumerable<IxviDor.QueryProxy.Parameter> parameters) {
            return base.Channel.CallStoredProcedure(clientDomain, procedureName, parameters.ToArray());
        }

        public IxviDor.QueryProxy.QueryBatchResult Batch(string clientDomain, System.Collections.Generic.IEnumerable<IxviDor.QueryProxy.QueryParameterPair> queryParameters) {
            return base.Channel.Batch(clientDomain, queryParameters.ToArray());
        }

        public IxviDor.QueryProxy.ServiceStatusResult Status(string clientDomain) {
            return base.Channel.Status(clientDomain);
        }
    }
}
