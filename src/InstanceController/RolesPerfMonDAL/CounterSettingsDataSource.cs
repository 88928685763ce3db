/*
 * Performs reads, writes and batch operations on the counter settings table through one table
 * service context per instance, built from the account that AzureTableInitialization supplies.
 * Single-item writes attach the model, save it at once and detach it again, so the context is not
 * left tracking it. Reads switch the context to no tracking so that returned models can be
 * attached later. MergeOption is shared context state, so each method that depends on it sets it
 * before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Services.Client;
using System.Linq.Expressions;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.RolesPerfMonDAL
{
    public class CounterSettingsDataSource
    {
        private readonly CounterSettingsDataServiceContext _projectDataServiceContext;

        /// <summary>
        /// Throws NullReferenceException when GetAccount returns null because no connection setting
        /// is stored. True skips table creation; false creates the table if it is absent.
        /// </summary>
        public CounterSettingsDataSource(bool azureTableExistsFlag)
        {
            var storageAccount = AzureTableInitialization.GetAccount();
            _projectDataServiceContext = new CounterSettingsDataServiceContext(storageAccount.TableEndpoint.ToString(), storageAccount.Credentials);

            if (!azureTableExistsFlag)
            {
                storageAccount.CreateCloudTableClient().CreateTableIfNotExist(AzureTableInitialization.CounterSettingsTableName);
            }
        }

        /// <summary>
        /// Always creates the table if it is absent, which costs a request on every construction.
        /// </summary>
        public CounterSettingsDataSource()
        {
            var storageAccount = AzureTableInitialization.GetAccount();
            _projectDataServiceContext = new CounterSettingsDataServiceContext(storageAccount.TableEndpoint.ToString(), storageAccount.Credentials);
            storageAccount.CreateCloudTableClient().CreateTableIfNotExist(AzureTableInitialization.CounterSettingsTableName);
        }

        #region Batch Operations

        /// <summary>
        /// The batch methods share this context with the single-item methods. Any single-item
        /// SaveChanges therefore also sends items that are queued but not yet committed.
        /// </summary>
        public int AddInsertToBatch(Object newItem)
        {
            return CounterSettingsBatchOperation.AddBatchInsertEntityItem(newItem, _projectDataServiceContext);
        }

        public int AddUpdateToBatch(Object itemToUpdate)
        {
            return CounterSettingsBatchOperation.AddBatchUpdateEntityItem(itemToUpdate, _projectDataServiceContext);
        }

        public int AddDeleteToBatch(Object itemToDelete)
        {
            return CounterSettingsBatchOperation.AddBatchDeleteEntityItem(itemToDelete, _projectDataServiceContext);
        }

        public bool CommitBatch()
        {
            return CounterSettingsBatchOperation.SaveBatch(_projectDataServiceContext);
        }

        #endregion

        #region Live Database Operations

        /// <summary>
        /// Returns true only when SaveChanges completed. Its exceptions are not caught and reach
        /// the caller, but the finally block still detaches the item.
        /// </summary>
        public bool Create(CounterSettingsDataModel newItem)
        {
            if (newItem == null) return false;

            try
            {
                _projectDataServiceContext.AddObject(AzureTableInitialization.CounterSettingsTableName, newItem);
                _projectDataServiceContext.SaveChanges();
            }
            finally
            {
                _projectDataServiceContext.Detach(newItem);
            }

            return true;
        }

        public IEnumerable<CounterSettingsDataModel> Read()
        {
            // NoTracking keeps returned models out of the context, so Update or Delete can attach
            // them later without the context reporting them as already tracked.
            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;

            IQueryable<CounterSettingsDataModel> results;
            try
            {
                // Only building the query is guarded; errors from executing it are not caught.
                results = from c in _projectDataServiceContext.CounterSettingsTable select c;
            }
            catch (Exception)
            {
                return null;
            }

            // AsTableServiceQuery makes Execute follow continuation tokens, so results beyond one
            // response page are included.
            return results.AsTableServiceQuery().Execute();
        }

        public IEnumerable<CounterSettingsDataModel> Read(string partitionKey)
        {
            if (string.IsNullOrEmpty(partitionKey)) return null;

            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;

            IQueryable<CounterSettingsDataModel> results;
            try
            {
                results = from c in _projectDataServiceContext.CounterSettingsTable where c.PartitionKey == partitionKey select c;
            }
            catch (Exception)
            {
                return null;
            }
            return results.AsTableServiceQuery().Execute();
        }

        public CounterSettingsDataModel Read(string partitionKey, string rowKey)
        {
            CounterSettingsDataModel result;

            if (string.IsNullOrEmpty(partitionKey) || string.IsNullOrEmpty(rowKey)) return null;

            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;

            try
            {
                // Any exception yields null, so a missing row and a failed request look the same
                // to the caller.
                result =
                _projectDataServiceContext.CounterSettingsTable.Where(c => c.PartitionKey == partitionKey && c.RowKey == rowKey).FirstOrDefault();

            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        public bool Update(CounterSettingsDataModel itemToUpdate)
        {
            if (itemToUpdate == null)
            {
                return false;
            }
            try
            {

                // Unlike UpdateUnconditional, this attaches the item without the "*" ETag.
                _projectDataServiceContext.MergeOption = MergeOption.PreserveChanges;
                _projectDataServiceContext.AttachTo(AzureTableInitialization.CounterSettingsTableName, itemToUpdate);
                _projectDataServiceContext.UpdateObject(itemToUpdate);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToUpdate);
            }
            catch (Exception)
            {
                // Detaching after a failure lets the context attach the same object again. A false
                // result makes UpdateCounterSettings fall back to an insert.
                _projectDataServiceContext.Detach(itemToUpdate);
                return false;
            }
            return true;
        }

        public bool UpdateUnconditional(CounterSettingsDataModel itemToUpdate)
        {
            if (itemToUpdate == null)
            {
                return false;
            }

            try
            {
                // The "*" ETag makes the update match any stored version of the row.
                _projectDataServiceContext.AttachTo(AzureTableInitialization.CounterSettingsTableName, itemToUpdate, "*");
                _projectDataServiceContext.UpdateObject(itemToUpdate);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToUpdate);
            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToUpdate);
                return false;
            }
            return true;
        }

        public bool Delete(CounterSettingsDataModel itemToDelete)
        {
            if (itemToDelete == null)
            {
                return false;
            }

            try
            {
                // Because this also attaches with "*", it differs from DeleteUnconditional only in
                // setting MergeOption first.
                _projectDataServiceContext.MergeOption = MergeOption.PreserveChanges;
                _projectDataServiceContext.AttachTo(
                    AzureTableInitialization.CounterSettingsTableName, itemToDelete, "*");
                _projectDataServiceContext.DeleteObject(itemToDelete);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToDelete);
            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToDelete);
                return false;
            }
            return true;
        }
        public bool DeleteUnconditional(CounterSettingsDataModel itemToDelete)
        {
            if (itemToDelete == null)
            {
                return false;
            }

            try
            {
                _projectDataServiceContext.AttachTo(
                    AzureTableInitialization.CounterSettingsTableName, itemToDelete, "*");
                _projectDataServiceContext.DeleteObject(itemToDelete);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToDelete);
            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToDelete);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes every row in the given model's partition in batches and returns how many were
        /// removed, or -1 for a null model. Nothing is caught, so storage errors propagate and rows
        /// already deleted stay deleted.
        /// </summary>
        public int DeletePartitionGroupUnconditional(CounterSettingsDataModel itemToDelete)
        {
            int iRet = -1;

            if (itemToDelete == null)
            {
                return iRet;
            }
            iRet = 0;

            // OverwriteChanges makes the query track the returned entities, which DeleteObject
            // needs.
            _projectDataServiceContext.MergeOption = MergeOption.OverwriteChanges;

            string partitionKey = itemToDelete.PartitionKey;

            // CLOUD limits batches to 100 delete count.

            while (true)
            {
                // grab the next group of 100 in the specific partition.
                var  results = from c in _projectDataServiceContext.CounterSettingsTable where c.PartitionKey == partitionKey select c;

                // Take stops enumeration after 100, so each pass fetches at most one batch.
                var dataModels = results.AsTableServiceQuery().Execute().Take(CounterSettingsBatchOperation.MaxEntityCount).ToList();
                if (dataModels.Count() == 0)
                {
                    // no more rows.
                    break;
                }

                // walk the group and mark each for batch deletion.
                foreach (var dataModel in dataModels)
                {
                    _projectDataServiceContext.DeleteObject(dataModel);
                }

                // save the batch.
                _projectDataServiceContext.SaveChanges(SaveChangesOptions.Batch);

                // For example, 250 rows give passes of 100, 100 and 50, returning 250. Exactly 200
                // rows take a third query that finds none and ends the loop.
                iRet += dataModels.Count();
                
                if (dataModels.Count() < CounterSettingsBatchOperation.MaxEntityCount)
                {
                    // final partial batch saved.
                    break;
                }
            }
            return iRet;
        }

        #endregion
    }
}
