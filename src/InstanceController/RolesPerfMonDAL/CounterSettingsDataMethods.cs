/*
 * Exposes create, upsert-style update, delete and read calls on counter settings through one
 * shared data source that is built when the class is first used.
 */
using System.Collections.Generic;

namespace InstanceController.RolesPerfMonDAL
{
    public static class CounterSettingsDataMethods
    {
        /// <summary>
        /// Built with true, so no table is created here. The connection setting must already be
        /// stored in AzureTableInitialization; otherwise GetAccount returns null, this initializer
        /// throws and the class cannot be used.
        /// </summary>
        static readonly CounterSettingsDataSource CounterSettingsDataSource = new CounterSettingsDataSource(true);

        public static bool SaveCounterSettings(CounterSettingsDataModel theDataModel)
        {
            return CounterSettingsDataSource.Create(theDataModel);
        }

        public static bool UpdateCounterSettings(CounterSettingsDataModel theDataModel, bool overWrite)
        {
            if (theDataModel == null) return false;

            if (overWrite)
            {
                // When the update fails, for example because the row does not exist, the model is
                // inserted instead. Exceptions from that insert reach the caller.
                if (!CounterSettingsDataSource.UpdateUnconditional(theDataModel))
                    return CounterSettingsDataSource.Create(theDataModel);
            }
            else
            {
                if (!CounterSettingsDataSource.Update(theDataModel))
                    return CounterSettingsDataSource.Create(theDataModel);
            }
            return true;
        }

        public static bool DeleteCounterSettings(CounterSettingsDataModel theDataModel, bool unConditional, bool asPartitionGroup)
        {
            if (asPartitionGroup)
            {
                // Errors from the partition-wide batch delete are not caught on this path.
                if (CounterSettingsDataSource.DeletePartitionGroupUnconditional(theDataModel) > 0)
                    return true;
            }
            else return unConditional ? CounterSettingsDataSource.DeleteUnconditional(theDataModel) : CounterSettingsDataSource.Delete(theDataModel);

            return true;
        }


        public static IEnumerable<CounterSettingsDataModel> ReadCounterSettingsDataModelRows(string partitionKey)
        {
            return CounterSettingsDataSource.Read(partitionKey);
        }

        public static CounterSettingsDataModel Read(string partitionKey, string rowKey)
        {
            return CounterSettingsDataSource.Read(partitionKey, rowKey);
        }
    }
}
