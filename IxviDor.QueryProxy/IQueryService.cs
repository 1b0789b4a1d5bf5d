/*
 * WCF contract for running SQL remotely, where every operation takes a client domain. Select,
 * Execute and CallStoredProcedure each return a QueryResult, Batch returns one result per query
 * pair, and Status reports the SQL and service versions.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace IxviDor.QueryProxy
{
    [ServiceContract]
    public interface IQueryService
    {
        [OperationContract]
        QueryResult Select(string clientDomain, string query, IEnumerable<Parameter> parameters);
        [OperationContract]
        QueryResult Execute(string clientDomain, string statement, IEnumerable<Parameter> parameters);
        [OperationContract]
        QueryResult CallStoredProcedure(string clientDomain, string procedureName, IEnumerable<Parameter> parameters);
        [OperationContract]
        QueryBatchResult Batch(string clientDomain, IEnumerable<QueryParameterPair> queryParameters);
        [OperationContract]
        ServiceStatusResult Status(string clientDomain);
    }
}
