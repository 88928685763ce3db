/*
 * Checks how the DAL picks its storage account from its static settings and creates, lists and
 * deletes tables on the in-memory table service; those settings are shared by all tests, so
 * IsCloudApplication is put back to true at the end.
 */
using System;
using InstanceController.RolesPerfMonDAL;
using Xunit;

namespace RolesPerfMonDAL.Tests
{
    public class AzureTableInitializationTests
    {
        [Fact]
        public void GetAccountFollowsTheConnectionSetting()
        {
            try
            {
                // A null setting name gives a null account rather than an exception.
                AzureTableInitialization.SetAzureTableContextDefaults(null, "t");
                Assert.Null(AzureTableInitialization.GetAccount());

                AzureTableInitialization.SetAzureTableContextDefaults("RolesPerfMonDAL.Tests.Setting", "t");
                AzureTableInitialization.IsCloudApplication = false;
                AzureTableInitialization.AccountName = "perfmon";
                AzureTableInitialization.AccountKey = "a2V5";
                Assert.Equal(new Uri("https://perfmon.table.core.windows.net/"), AzureTableInitialization.GetAccount().TableEndpoint);

                AzureTableInitialization.IsCloudApplication = true;
                // A setting name other than DataConnectionString is used so the endpoint that the
                // fixture stores under that name is left alone.
                Environment.SetEnvironmentVariable("RolesPerfMonDAL.Tests.Setting", "UseDevelopmentStorage=true");
                Assert.Equal(new Uri("http://127.0.0.1:10002/devstoreaccount1"), AzureTableInitialization.GetAccount().TableEndpoint);
            }
            finally
            {
                AzureTableInitialization.IsCloudApplication = true;
            }
        }

        [Fact]
        public void TableIsCreatedListedAndDeleted()
        {
            TableServiceFixture.Start();
            // The fixture's Start has just created ConfigurationTable, so the first delete finds
            // it and the second returns false.
            Assert.True(AzureTableInitialization.DeleteAzureTable("ConfigurationTable"));
            Assert.False(AzureTableInitialization.DeleteAzureTable("ConfigurationTable"));
            Assert.Empty(AzureTableInitialization.GetListOfAzureTables());

            Assert.True(AzureTableInitialization.InitializeTables(TableServiceFixture.Setting, "AnyName"));
            Assert.Equal(new[] { "ConfigurationTable" }, AzureTableInitialization.GetListOfAzureTables());
            Assert.False(AzureTableInitialization.InitializeTables("", "AnyName"));
        }
    }
}
