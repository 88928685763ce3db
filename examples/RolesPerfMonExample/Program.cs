// Example: a caller of RolesPerfMonDAL, run against the table service that the DataConnectionString
// setting names (UseDevelopmentStorage=true with the table-service stand-in running).
using System;
using InstanceController.RolesPerfMonDAL;

namespace RolesPerfMonExample
{
    internal static class Program
    {
        private static void Main()
        {
            // Points the DAL at the environment setting DataConnectionString; as the tests show,
            // the table that InitializeTables creates is ConfigurationTable whatever the second
            // argument.
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString", "ConfigurationTable");
            Console.WriteLine("Table initialized: " + AzureTableInitialization.InitializeTables());

            // Each save is an insert, which throws when the row already exists, so a second run
            // against the same running table service fails here unless these rows were removed.
            CounterSettingsDataMethods.SaveCounterSettings(Settings("WebRole", "cpu", @"\Processor(_Total)\% Processor Time", 30));
            CounterSettingsDataMethods.SaveCounterSettings(Settings("WebRole", "memory", @"\Memory\Available MBytes", 60));
            CounterSettingsDataMethods.SaveCounterSettings(Settings("WorkerRole", "cpu", @"\Processor(_Total)\% Processor Time", 30));

            var cpu = CounterSettingsDataMethods.Read("WebRole", "cpu");
            cpu.PollingInterval = 15;
            // Read gives null for a missing row, but WebRole/cpu was saved just above, so the
            // changed polling interval of 15 is written back and printed next.
            Console.WriteLine("Updated WebRole/cpu: " + CounterSettingsDataMethods.UpdateCounterSettings(cpu, true));
            Print(CounterSettingsDataMethods.Read("WebRole", "cpu"));
            Console.WriteLine("Partition WebRole:");
            foreach (var settings in CounterSettingsDataMethods.ReadCounterSettingsDataModelRows("WebRole")) Print(settings);

            // Inserts wait in the data source until CommitBatch sends them together;
            // AddInsertToBatch returns how many operations are queued, here 1 and then 2.
            var batch = new CounterSettingsDataSource(true);
            batch.AddInsertToBatch(Settings("WebRole", "requests", @"\ASP.NET\Requests Queued", 10));
            batch.AddInsertToBatch(Settings("WebRole", "disk", @"\LogicalDisk(_Total)\% Free Space", 300));
            Console.WriteLine("Batch committed: " + batch.CommitBatch());

            Console.WriteLine("Deleted WebRole/memory: " + CounterSettingsDataMethods.DeleteCounterSettings(new CounterSettingsDataModel("WebRole", "memory"), true, false));
            // With the last argument true the whole partition goes, even for a row key that does
            // not exist, as the tests show, so WorkerRole leaves the table.
            Console.WriteLine("Deleted partition WorkerRole: " + CounterSettingsDataMethods.DeleteCounterSettings(new CounterSettingsDataModel("WorkerRole", "cpu"), true, true));
            Console.WriteLine("Tables: " + string.Join(", ", AzureTableInitialization.GetListOfAzureTables()));
        }

        private static CounterSettingsDataModel Settings(string role, string name, string counter, int pollingInterval)
        {
            return new CounterSettingsDataModel(role, name) { CounterName = counter, PollingInterval = pollingInterval, IncThreshold = 80, DecThreshold = 20 };
        }

        private static void Print(CounterSettingsDataModel settings)
        {
            Console.WriteLine("  {0}/{1}: {2} every {3} s, thresholds {4}/{5}", settings.PartitionKey, settings.RowKey,
                settings.CounterName, settings.PollingInterval, settings.IncThreshold, settings.DecThreshold);
        }
    }
}
