/*
 * Exercises the counter settings model and its data access against the in-memory table service: a
 * binary-serialization round trip, single-row save, read, update and delete, batched changes, and
 * deletion of whole partitions. Each table test calls TableServiceFixture.Start and works in fresh
 * GUID partitions, because every test shares one server and one table, so rows left by other tests
 * never show up in the partition being checked. Rows renders a partition as RowKey:PollingInterval
 * strings in the order the service returns them.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using InstanceController.RolesPerfMonDAL;
using Xunit;

namespace RolesPerfMonDAL.Tests
{
    public class CounterSettingsTests
    {
        private static CounterSettingsDataModel Model(string partition, string row, int pollingInterval)
        {
            return new CounterSettingsDataModel(partition, row) { CounterName = @"\Processor(_Total)\% Processor Time", PollingInterval = pollingInterval };
        }

        private static string[] Rows(string partition)
        {
            return CounterSettingsDataMethods.ReadCounterSettingsDataModelRows(partition).Select(m => m.RowKey + ":" + m.PollingInterval).ToArray();
        }

        [Fact]
        public void SerializationKeepsEveryProperty()
        {
            var model = new CounterSettingsDataModel("role", "cpu")
            {
                CounterName = "cpu", PollingInterval = 1, IncThreshold = 2, DecThreshold = 3, PaddingSeconds = 4, PriorityLevel = 5,
                LongInterval = 6, ShortInterval = 7, FastAttack = 8, SpinUpDelay = 9, Timestamp = new System.DateTime(2012, 1, 2)
            };
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, model);
            stream.Position = 0;
            // BinaryFormatter throws for a type not marked serializable, and the loop then
            // compares every public property, keys and Timestamp included, between original and
            // copy.
            var copy = new BinaryFormatter().Deserialize(stream);

            foreach (var property in typeof(CounterSettingsDataModel).GetProperties())
                Assert.Equal(property.GetValue(model, null), property.GetValue(copy, null));
        }

        [Fact]
        public void SettingsAreSavedReadUpdatedAndDeleted()
        {
            TableServiceFixture.Start();
            string partition = TableServiceFixture.NewPartition(), other = TableServiceFixture.NewPartition();
            Assert.False(CounterSettingsDataMethods.SaveCounterSettings(null));
            Assert.True(CounterSettingsDataMethods.SaveCounterSettings(Model(partition, "a", 5)));
            // Saving a row whose keys already exist throws rather than returning false.
            Assert.ThrowsAny<System.Exception>(() => CounterSettingsDataMethods.SaveCounterSettings(Model(partition, "a", 5)));
            Assert.True(CounterSettingsDataMethods.SaveCounterSettings(Model(partition, "b", 6)));
            Assert.True(CounterSettingsDataMethods.SaveCounterSettings(Model(other, "a", 7)));
            Assert.Equal(@"\Processor(_Total)\% Processor Time", CounterSettingsDataMethods.Read(partition, "a").CounterName);
            Assert.Equal(new[] { "a:5", "b:6" }, Rows(partition));
            Assert.Null(CounterSettingsDataMethods.Read(partition, "c"));

            Assert.True(CounterSettingsDataMethods.UpdateCounterSettings(Model(partition, "a", 15), true));
            var read = CounterSettingsDataMethods.Read(partition, "b");
            read.PollingInterval = 16;
            Assert.True(CounterSettingsDataMethods.UpdateCounterSettings(read, false));
            // Rows c and d do not exist yet, but both updates succeed and add them, whichever the
            // flag.
            Assert.True(CounterSettingsDataMethods.UpdateCounterSettings(Model(partition, "c", 17), true));
            Assert.True(CounterSettingsDataMethods.UpdateCounterSettings(Model(partition, "d", 18), false));
            Assert.Equal(new[] { "a:15", "b:16", "c:17", "d:18" }, Rows(partition));

            Assert.True(CounterSettingsDataMethods.DeleteCounterSettings(Model(partition, "a", 0), false, false));
            Assert.True(CounterSettingsDataMethods.DeleteCounterSettings(Model(partition, "b", 0), true, false));
            // Deleting a row that is already gone returns false under either flag instead of
            // throwing.
            Assert.False(CounterSettingsDataMethods.DeleteCounterSettings(Model(partition, "b", 0), true, false));
            Assert.False(CounterSettingsDataMethods.DeleteCounterSettings(Model(partition, "b", 0), false, false));
            Assert.Equal(new[] { "c:17", "d:18" }, Rows(partition));

            // The parameterless Read spans all partitions, so only presence is asserted: other
            // tests' rows are in the same table.
            var all = new CounterSettingsDataSource().Read().Select(m => m.PartitionKey + m.RowKey).ToList();
            Assert.Contains(partition + "c", all);
            Assert.Contains(other + "a", all);
        }

        [Fact]
        public void BatchesInsertUpdateAndDelete()
        {
            TableServiceFixture.Start();
            var partition = TableServiceFixture.NewPartition();
            var inserts = new CounterSettingsDataSource();
            // Committing with nothing queued returns false.
            Assert.False(inserts.CommitBatch());
            Assert.Equal(1, inserts.AddInsertToBatch(Model(partition, "a", 1)));
            Assert.Equal(2, inserts.AddInsertToBatch(Model(partition, "b", 2)));
            inserts.AddInsertToBatch(Model(partition, "c", 3));
            Assert.True(inserts.CommitBatch());
            Assert.Equal(new[] { "a:1", "b:2", "c:3" }, Rows(partition));

            var changed = inserts.Read(partition, "a");
            changed.PollingInterval = 10;
            // The count starts again at 1, so the commit above emptied the queue.
            Assert.Equal(1, inserts.AddUpdateToBatch(changed));
            Assert.Equal(2, inserts.AddDeleteToBatch(inserts.Read(partition, "b")));
            Assert.True(inserts.CommitBatch());
            Assert.Equal(new[] { "a:10", "c:3" }, Rows(partition));
        }

        [Fact]
        public void PartitionGroupDeletionCountsItsRows()
        {
            TableServiceFixture.Start();
            string small = TableServiceFixture.NewPartition(), large = TableServiceFixture.NewPartition(), kept = TableServiceFixture.NewPartition();
            var source = new CounterSettingsDataSource();
            source.AddInsertToBatch(Model(small, "a", 1));
            source.AddInsertToBatch(Model(kept, "a", 1));
            for (var i = 0; i < 98; i++) source.AddInsertToBatch(Model(large, "r" + i, i));
            // Small, kept and 98 large rows make 100 queued operations; this 101st add is not
            // queued and still returns 100, which is why saving r98 below succeeds instead of
            // throwing on a duplicate.
            Assert.Equal(100, source.AddInsertToBatch(Model(large, "r98", 98)));
            Assert.True(source.CommitBatch());
            Assert.True(CounterSettingsDataMethods.SaveCounterSettings(Model(large, "r98", 98)));
            Assert.True(CounterSettingsDataMethods.SaveCounterSettings(Model(large, "r99", 99)));
            Assert.True(CounterSettingsDataMethods.SaveCounterSettings(Model(large, "r100", 100)));

            // Row x does not exist, yet with the last flag true the whole partition is emptied and
            // true is returned.
            Assert.True(CounterSettingsDataMethods.DeleteCounterSettings(Model(small, "x", 0), true, true));
            Assert.Empty(Rows(small));
            // Returns the number of rows removed: r0 to r97, r98, r99 and r100 make 101, more than
            // one batch can queue.
            Assert.Equal(101, new CounterSettingsDataSource(true).DeletePartitionGroupUnconditional(Model(large, "x", 0)));
            Assert.Empty(Rows(large));
            Assert.Equal(new[] { "a:1" }, Rows(kept));
            // A null model gives -1 rather than an exception.
            Assert.Equal(-1, source.DeletePartitionGroupUnconditional(null));
        }
    }
}
