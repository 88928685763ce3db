/*
 * Holds static storage settings that every other class here reads: a connection setting, a table
 * name and, for non-cloud use, an account name and key. Callers store them with
 * SetAzureTableContextDefaults or the two-argument InitializeTables. GetAccount then builds a
 * storage account from them, and the other methods create, delete or list tables through its table
 * client. Later calls change the values for everything created afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.RolesPerfMonDAL
{
    public class AzureTableInitialization
    {
        internal static string AzureTableDataConnectionString;
        internal static string CounterSettingsTableName;
        /// <summary>
        /// Because this constant is non-empty, it replaces every table name passed to
        /// SetAzureTableContextDefaults or InitializeTables.
        /// </summary>
        internal const string HardCodeTableName = "ConfigurationTable";

        public static bool IsCloudApplication
        {
            get { return _isCloudApplication; }
            set { _isCloudApplication = value; }
        }
        /// <summary>
        /// Defaults to true, so GetAccount reads the configuration setting unless a caller switches
        /// it to use AccountName and AccountKey.
        /// </summary>
        private static bool _isCloudApplication = true;

        public static string AccountName { get; set; }
        public static string AccountKey { get; set; }

        public static void SetAzureTableContextDefaults(string azureDataConnectionString, string azureTableName)
        {
            try
            {
                AzureTableDataConnectionString = azureDataConnectionString;
                CounterSettingsTableName = azureTableName;
                if (!String.IsNullOrEmpty(HardCodeTableName)) CounterSettingsTableName = HardCodeTableName;

                // The exception is caught just below, so this method returns normally either way.
                // InitializeTables repeats the check and reports a failure as false.
                if (String.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(CounterSettingsTableName))
                {
                    throw new System.NullReferenceException("The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }
            }
            catch (System.NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Any failure, from missing settings to a storage error, gives false rather than an
        /// exception.
        /// </summary>
        public static bool InitializeTables()
        {
            try
            {
                if (String.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(CounterSettingsTableName))
                {
                    throw new System.NullReferenceException("The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }

                GetAccount().CreateCloudTableClient().CreateTableIfNotExist(CounterSettingsTableName);

                return true;
            }
            catch (System.NullReferenceException)
            {
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores both arguments before checking them, so the shared settings change even when this
        /// call returns false.
        /// </summary>
        public static bool InitializeTables(string azureDataConnectionString, string azureTableName)
        {
            AzureTableDataConnectionString = azureDataConnectionString;
            CounterSettingsTableName = azureTableName;
            if (!String.IsNullOrEmpty(HardCodeTableName)) CounterSettingsTableName = HardCodeTableName;

            try
            {
                if (String.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(CounterSettingsTableName))
                {
                    throw new System.NullReferenceException("The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }

                GetAccount().CreateCloudTableClient().CreateTableIfNotExist(CounterSettingsTableName);

                return true;
            }
            catch (System.NullReferenceException)
            {
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static CloudStorageAccount GetAccount()
        {
            // Non-cloud mode ignores the string's value, but it must still be non-empty to get an
            // account.
            if (String.IsNullOrEmpty(AzureTableDataConnectionString)) return null;

            if (_isCloudApplication)
                return CloudStorageAccount.FromConfigurationSetting(AzureTableDataConnectionString);

            var credentials = new StorageCredentialsAccountAndKey(AccountName, AccountKey);
            // True selects HTTPS endpoints.
            return new CloudStorageAccount(credentials, true);
        }

        public static bool DeleteAzureTable(string azureTableName)
        {
            var account = GetAccount();
            if (account == null) return false;

            // False here means the table did not exist.
            return account.CreateCloudTableClient().DeleteTableIfExist(azureTableName);
        }

        public static List<string> GetListOfAzureTables()
        {
            var account = GetAccount();
            // Null rather than an empty list means no connection setting is stored.
            return account == null ? null : account.CreateCloudTableClient().ListTables().ToList();
        }
    }
}
