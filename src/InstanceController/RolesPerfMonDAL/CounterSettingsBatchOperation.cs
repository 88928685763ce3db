/*
 * Queues inserts, updates and deletes on a caller's context up to a fixed count and sends them as
 * one batch request. Nothing reaches storage until SaveBatch, which also empties the context for
 * the next batch.
 */
using System;
using System.Data.Services.Client;
using System.Linq;

namespace InstanceController.RolesPerfMonDAL
{
    public static class CounterSettingsBatchOperation
    {
        /// <summary>
        /// Table storage caps a batch at this many entities, all in one partition. Only the count
        /// is enforced here.
        /// </summary>
        internal const int MaxEntityCount = 100;

        public static int AddBatchInsertEntityItem(Object newItem, CounterSettingsDataServiceContext ctx)
        {
            // An untracked item has a null descriptor, so -1 means the item is already in this
            // context.
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(newItem))) return -1;

            var count = ctx.Entities.Count;

            if (count < MaxEntityCount)
            {
                ctx.AddObject(AzureTableInitialization.CounterSettingsTableName, newItem);
                count++;
            }
            // For example, 99 tracked gives 100. At 100 the item is skipped and 100 is returned
            // again, so callers should save before adding more.
            return count;
        }

        public static int AddBatchUpdateEntityItem(Object itemToUpdate, CounterSettingsDataServiceContext ctx)
        {
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(itemToUpdate))) return -1;

            var count = ctx.Entities.Count;

            if (count < MaxEntityCount)
            {
                ctx.AttachTo(AzureTableInitialization.CounterSettingsTableName, itemToUpdate, "*");
                ctx.UpdateObject(itemToUpdate);
                count++;
            }

            return count;
        }

        public static int AddBatchDeleteEntityItem(Object itemToDelete, CounterSettingsDataServiceContext ctx)
        {
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(itemToDelete))) return -1;

            var count = ctx.Entities.Count;

            if (count < MaxEntityCount)
            {
                ctx.AttachTo(AzureTableInitialization.CounterSettingsTableName, itemToDelete, "*");
                ctx.DeleteObject(itemToDelete);
                count++;
            }
            return count;
        }

        public static bool SaveBatch(CounterSettingsDataServiceContext ctx)
        {
            var bRet = true;
            if (ctx.Entities.Count == 0) return false;

            var response = ctx.SaveChanges(SaveChangesOptions.Batch);
            // A copied list is needed because Detach changes the collection. If SaveChanges
            // throws, the entities stay attached.
            foreach (var entity in ctx.Entities.ToList()) ctx.Detach(entity.Entity);
            if (response.BatchStatusCode != (int)System.Net.HttpStatusCode.Accepted)
            {
                bRet = false;
            }
            return bRet;
        }

    }
}
