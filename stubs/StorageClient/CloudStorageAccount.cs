// Stand-in for the account types of the Azure SDK 1.x StorageClient library (Microsoft.WindowsAzure),
// which no package registry serves: only the members that RolesPerfMonDAL calls.
using System;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public abstract class StorageCredentials
    {
    }

    // Requests are not signed here, so the key is not kept.
    public class StorageCredentialsAccountAndKey : StorageCredentials
    {
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            AccountName = accountName;
        }

        public string AccountName { get; private set; }
    }

    public class CloudStorageAccount
    {
        private const string DevelopmentTableEndpoint = "http://127.0.0.1:10002/devstoreaccount1";

        public CloudStorageAccount(StorageCredentialsAccountAndKey credentials, bool useHttps)
            : this(new Uri((useHttps ? "https://" : "http://") + credentials.AccountName + ".table.core.windows.net"), credentials)
        {
        }

        private CloudStorageAccount(Uri tableEndpoint, StorageCredentials credentials)
        {
            TableEndpoint = tableEndpoint;
            Credentials = credentials;
        }

        public Uri TableEndpoint { get; private set; }
        public StorageCredentials Credentials { get; private set; }

        // Stands in for the role's service configuration: the setting is read from the process environment
        // and parsed as a storage connection string (UseDevelopmentStorage=true or TableEndpoint=URI).
        public static CloudStorageAccount FromConfigurationSetting(string settingName)
        {
            var value = Environment.GetEnvironmentVariable(settingName);
            if (value == null)
                throw new InvalidOperationException("No configuration setting named " + settingName + " was found.");

            var parts = value.Split(';').Where(p => p.Contains('=')).ToDictionary(
                p => p.Substring(0, p.IndexOf('=')).Trim(), p => p.Substring(p.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            string endpoint, development;
            if (!parts.TryGetValue("TableEndpoint", out endpoint) && parts.TryGetValue("UseDevelopmentStorage", out development)
                && development.Equals("true", StringComparison.OrdinalIgnoreCase))
                endpoint = DevelopmentTableEndpoint;
            if (endpoint == null)
                throw new FormatException("The setting " + settingName + " is not a table storage connection string.");

            // The account name and key of the connection string are dropped, so Credentials holds
            // neither, unlike the StorageClient library, which keeps them.
            return new CloudStorageAccount(new Uri(endpoint), new StorageCredentialsAccountAndKey(null, null));
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(TableEndpoint, Credentials);
        }
    }
}
