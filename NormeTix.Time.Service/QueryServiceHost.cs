/*
 * Hosts a WCF service whose instances need the list of client connection strings in their
 * constructor. Each host constructor adds a QueryServiceInstanceProvider to every implemented
 * contract. When the host opens, ApplyDispatchBehavior installs the provider as the dispatch
 * instance provider, so WCF builds service objects through GetInstance instead of a parameterless
 * constructor. Every service object gets the same list reference that was passed to the host.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using IxviDor.QueryService;

namespace NormeTix.Time.Service
{
    public class QueryServiceHost : ServiceHost
    {
        public QueryServiceHost(Type serviceType, List<ClientConnectionString> connectionStrings, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
            // The behaviors have to be in place before the host is opened, because dispatch
            // behaviors are applied at that point; adding them in the constructor ensures this.
            foreach (var contractDescription in ImplementedContracts.Values)
            {
                contractDescription.Behaviors.Add(
                    new QueryServiceInstanceProvider(connectionStrings));
            }
        }

        public QueryServiceHost(Type serviceType, List<ClientConnectionString> connectionStrings)
            : base(serviceType)
        {
            foreach (var contractDescription in ImplementedContracts.Values)
            {
                contractDescription.Behaviors.Add(
                    new QueryServiceInstanceProvider(connectionStrings));
            }
        }
    }

    public class QueryServiceInstanceProvider : IInstanceProvider, IContractBehavior
    {
        private readonly List<ClientConnectionString> connectionStrings;

        public QueryServiceInstanceProvider(List<ClientConnectionString> connectionStrings)
        {
            this.connectionStrings = connectionStrings;
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            return GetInstance(instanceContext);
        }

        /// <summary>
        /// Creates a new QueryService on each call; how often WCF calls it depends on the service's
        /// instancing mode.
        /// </summary>
        public object GetInstance(InstanceContext instanceContext)
        {
            return new QueryService(connectionStrings);
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        { }

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        { }

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        { }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            dispatchRuntime.InstanceProvider = this;
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        { }
    }
}
