	/*
	 * Routes queries for a named client to that client's DirectSqlQueryProxy and wraps each
	 * outcome in a result object instead of letting exceptions escape. The constructor builds the
	 * proxy map once. Select, Execute, CallStoredProcedure and Status each find the proxy through
	 * GetQueryProxy, make one call and record either the data or the exception text. Batch runs
	 * its items in order through those same methods, so one failing item does not stop the rest.
	 */
	using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using IxviDor.QueryProxy;
using NormeTix.Support;

namespace IxviDor.QueryService
{
	public class QueryService :  IQueryService
	{
		readonly Dictionary<string, DirectSqlQueryProxy> directQueryProxies;

		public QueryService(IEnumerable<ClientConnectionString> clientConnectionStrings)
		{
			// Keys ignore case, so names such as "ClientA" and "clienta" collide and ToDictionary
			// throws ArgumentException. Each proxy gets the GetConnectionString method as a
			// delegate, so it reads the settings as they are whenever it invokes it.
			directQueryProxies = clientConnectionStrings.ToDictionary(connectionString => connectionString.Name, connectionString => new DirectSqlQueryProxy(connectionString.GetConnectionString, connectionString.Name), StringComparer.OrdinalIgnoreCase);
		}

		public QueryResult Select(string clientDomain, string query, IEnumerable<Parameter> parameters)
		{
			QueryResult result = new QueryResult();
			try
			{
				// Select json
				DirectSqlQueryProxy queryProxy = GetQueryProxy(clientDomain);
				JsonValue jsonResult = queryProxy.Select(query, parameters);
				result.JsonResult = jsonResult.ToString();
				result.Success = true;
			}
			catch (Exception e)
			{
				// Any failure, including an unknown client, is returned as exception text rather
				// than thrown, and Success is not set.
				result.Error = e.ToString();
			}
			return result;
		}


		private DirectSqlQueryProxy GetQueryProxy(string clientId)
		{
			DirectSqlQueryProxy queryProxy;
			// A null clientId makes TryGetValue throw ArgumentNullException, which the calling
			// methods also catch into Error.
			if (directQueryProxies.TryGetValue(clientId, out queryProxy))
				return queryProxy;

			throw new ArgumentException("Unknown clientId ", "clientId");
		}

		public QueryResult Execute(string clientDomain, string statement, IEnumerable<Parameter> parameters)
		{
			QueryResult result = new QueryResult();
			try
			{
				result.RowsAffected = GetQueryProxy(clientDomain).Execute(statement, parameters);
				result.Success = true;
			}
			catch (Exception e)
			{
				result.Error = e.ToString();
			}
			return result;
		}

		public QueryResult CallStoredProcedure(string clientDomain, string procedureName, IEnumerable<Parameter> parameters)
		{
			QueryResult result = new QueryResult();
            try
			{
                JsonValue jsonResult = GetQueryProxy(clientDomain).CallStoredProcedure(procedureName, parameters);
                result.JsonResult = jsonResult.ToString();
				result.Success = true;
			}
			catch (Exception e)
			{
				result.Error = e.ToString();
			}
			return result;
		}

		public ServiceStatusResult Status(string clientDomain)
		{
			ServiceStatusResult result = new ServiceStatusResult();
			try
			{
				// @@version returns the server's version text, so a client whose database cannot
				// be reached ends up with Error filled instead.
				result.SqlVersion = GetQueryProxy(clientDomain).Scalar<string>("SELECT @@version");
				result.ServiceVersion = typeof(QueryService).Assembly.GetVersionString();
			}
			catch (Exception e)
			{
				result.Error = e.ToString();
			}
			return result;
		}

		public QueryBatchResult Batch(string clientDomain, IEnumerable<QueryParameterPair> queryParameters)
		{
			List<QueryResult> results = new List<QueryResult>();

			foreach (QueryParameterPair queryParameterPair in queryParameters)
			{
				switch (queryParameterPair.QueryType)
				{
					case QueryType.NonQuery:
						results.Add(Execute(clientDomain, queryParameterPair.Text, queryParameterPair.Parameters));
						break;

					case QueryType.Select:
						// Select
						results.Add(Select(clientDomain, queryParameterPair.Text, queryParameterPair.Parameters));
						break;

					case QueryType.StoredProcedure:
						// Stored procedure
						results.Add(CallStoredProcedure(clientDomain, queryParameterPair.Text, queryParameterPair.Parameters));
						break;

					case QueryType.Scalar:
						// Statement
						results.Add(new QueryResult { Error = new NotSupportedException("Statement queries are not supported.").ToString() });
						break;
				}
			}

			return new QueryBatchResult(results.ToArray());
		}
	}
}
