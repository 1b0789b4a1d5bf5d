/*
 * Checks that QueryService answers a batch for a client domain it has no connection string for
 * with one failed result per item, each naming the unknown client.
 */
using System;
using System.Configuration;
using IxviDor.QueryProxy;
using IxviDor.QueryService;
using Xunit;

namespace NormeTix.Tests
{
    [Collection("SqlServer")]
    public class QueryServiceTests
    {
        [Fact]
        public void BatchForAnUnknownClientDomainGivesOneFailedResultPerItem()
        {
            // Only the domain "known" is configured, so every lookup of "unknown" fails.
            var service = new QueryService(new[] { new ClientConnectionString("known", "Data Source=127.0.0.1,1;Initial Catalog=x") });

            var result = service.Batch("unknown", new[]
            {
                new QueryParameterPair(QueryType.NonQuery, "DELETE FROM Items"),
                new QueryParameterPair(QueryType.Select, "SELECT 1"),
                new QueryParameterPair(QueryType.StoredProcedure, "ListItems"),
            });

            Assert.Equal(3, result.Results.Length);
            Assert.All(result.Results, r => Assert.False(r.Success));
            Assert.All(result.Results, r => Assert.Contains("Unknown clientId", r.Error));

            // A Scalar item takes a different path here: its result names NotSupportedException.
            result = service.Batch("unknown", new[] { new QueryParameterPair(QueryType.Select, "SELECT 1"), new QueryParameterPair(QueryType.Scalar, "SELECT 1") });

            Assert.Equal(2, result.Results.Length);
            Assert.Contains("NotSupportedException", result.Results[1].Error);
        }
    }
}
