/*
 * Shares one in-memory table service among all tests: the server starts on first use, Start resets
 * the DAL's static settings and makes sure ConfigurationTable exists, and NewPartition gives each
 * test its own partition key; test parallelization is off because these statics are shared.
 */
using System;
using System.Net;
using System.Net.Sockets;
using InstanceController.RolesPerfMonDAL;
using TableService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RolesPerfMonDAL.Tests
{
    // Starts the table-service stand-in once, on a free port, and points DataConnectionString at it.
    internal static class TableServiceFixture
    {
        public const string Setting = "DataConnectionString";
        private static readonly Lazy<TableServer> Service = new Lazy<TableServer>(() =>
        {
            // Binding port 0 makes the system pick a free port, which is read and released so the
            // server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var service = new TableServer(port);
            service.Start();
            Environment.SetEnvironmentVariable(Setting, "TableEndpoint=http://127.0.0.1:" + port + "/devstoreaccount1");
            return service;
        });

        public static void Start()
        {
            AzureTableInitialization.IsCloudApplication = true;
            AzureTableInitialization.SetAzureTableContextDefaults(Setting, "ignored");
            Assert.NotNull(Service.Value);
            Assert.True(AzureTableInitialization.InitializeTables());
        }

        public static string NewPartition()
        {
            return "p" + Guid.NewGuid().ToString("N");
        }
    }
}
