/*
 * Declares the connection-setting and table-name pair that a context exposes.
 */
namespace InstanceController.RolesPerfMonDAL
{
    internal interface IAzureSettings
    {
        string AzureTableDataConnectionString { get; set; }
        string CounterSettingsTableName { get; set; }
    }
}
