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
        private static readonly Lazy<string> Endpoint = new Lazy<string>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new TableServer(port).Start();
            var endpoint = "http://127.0.0.1:" + port + "/devstoreaccount1";
            Environment.SetEnvironmentVariable(Setting, "TableEndpoint=" + endpoint);
            return endpoint;
        });

        public static string Start()
        {
            AzureTableInitialization.IsCloudApplication = true;
            AzureTableInitialization.SetAzureTableContextDefaults(Setting, "ignored");
            var endpoint = Endpoint.Value;
            Assert.True(AzureTableInitialization.InitializeTables());
            return endpoint;
        }

        public static string NewPartition()
        {
            return "p" + Guid.NewGuid().ToString("N");
        }
    }
}
