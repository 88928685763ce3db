// Stand-in for the table types of the Azure SDK 1.x StorageClient library (Microsoft.WindowsAzure.StorageClient),
// which no package registry serves: only the members that RolesPerfMonDAL calls, over WCF Data Services.
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Linq;
using System.Net;

namespace Microsoft.WindowsAzure.StorageClient
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        protected TableServiceEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        protected TableServiceEntity()
        {
        }

        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class TableServiceContext : DataServiceContext
    {
        /// <summary>
        /// The credentials are ignored and requests go out unsigned, unlike the SDK, whose context
        /// signs each request with the account's shared key.
        /// </summary>
        public TableServiceContext(string baseAddress, StorageCredentials credentials)
            : base(new Uri(baseAddress))
        {
        }
    }

    public class CloudTableQuery<TElement>
    {
        private readonly IQueryable<TElement> _query;

        public CloudTableQuery(IQueryable<TElement> query)
        {
            _query = query;
        }

        // The rows are retrieved lazily: each enumeration runs the query again.
        public IEnumerable<TElement> Execute()
        {
            // Continuation tokens are not followed here, unlike the SDK's Execute, which keeps
            // requesting pages until the service returns none.
            return _query.AsEnumerable();
        }
    }

    public static class TableServiceExtensionMethods
    {
        public static CloudTableQuery<TElement> AsTableServiceQuery<TElement>(this IQueryable<TElement> query)
        {
            return new CloudTableQuery<TElement>(query);
        }
    }

    [DataServiceKey("TableName")]
    public class TableServiceTable
    {
        public string TableName { get; set; }
    }

    public class CloudTableClient
    {
        private const string TablesSet = "Tables";
        private readonly Uri _baseAddress;

        public CloudTableClient(Uri baseAddress, StorageCredentials credentials)
        {
            _baseAddress = baseAddress;
        }

        public bool CreateTableIfNotExist(string tableName)
        {
            var ctx = new TableServiceContext(_baseAddress.ToString(), null);
            ctx.AddObject(TablesSet, new TableServiceTable { TableName = tableName });
            return SaveChanges(ctx, HttpStatusCode.Conflict);
        }

        public bool DeleteTableIfExist(string tableName)
        {
            var ctx = new TableServiceContext(_baseAddress.ToString(), null);
            var table = new TableServiceTable { TableName = tableName };
            ctx.AttachTo(TablesSet, table);
            ctx.DeleteObject(table);
            return SaveChanges(ctx, HttpStatusCode.NotFound);
        }

        public IEnumerable<string> ListTables()
        {
            var ctx = new TableServiceContext(_baseAddress.ToString(), null);
            return ctx.CreateQuery<TableServiceTable>(TablesSet).ToList().Select(t => t.TableName);
        }

        // false when the service answers the status that means the change was already so
        private static bool SaveChanges(DataServiceContext ctx, HttpStatusCode alreadySo)
        {
            try
            {
                ctx.SaveChanges();
                return true;
            }
            catch (DataServiceRequestException e)
            {
                var inner = e.InnerException as DataServiceClientException;
                if (inner != null && inner.StatusCode == (int)alreadySo) return false;
                throw;
            }
        }
    }
}
