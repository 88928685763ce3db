/*
 * Provides a table service context whose query and settings properties all read the static values
 * in AzureTableInitialization.
 */
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.RolesPerfMonDAL
{
    public class CounterSettingsDataServiceContext : TableServiceContext, IAzureSettings
    {
        #region Context Constructor

        public CounterSettingsDataServiceContext(string baseAddress, StorageCredentials credentials)
            : base(baseAddress, credentials)
        {
        }

        #endregion

        #region IAzureSettings Interface Implementation

        /// <summary>
        /// Setting this through any context changes the shared static value, which affects
        /// GetAccount and every other context.
        /// </summary>
        public string AzureTableDataConnectionString
        {
            get { return AzureTableInitialization.AzureTableDataConnectionString; }
            set { AzureTableInitialization.AzureTableDataConnectionString = value; }
        }

        public string CounterSettingsTableName
        {
            get { return AzureTableInitialization.CounterSettingsTableName; }
            set { AzureTableInitialization.CounterSettingsTableName = value; }
        }

        #endregion
        #region Table

        /// <summary>
        /// Each access builds a new query against the table name stored at that moment.
        /// </summary>
        public IQueryable<CounterSettingsDataModel> CounterSettingsTable
        {
            get
            {
                return this.CreateQuery<CounterSettingsDataModel>(AzureTableInitialization.CounterSettingsTableName);
            }
        }

        #endregion
    }
}
