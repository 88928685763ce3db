/*
 * Holds one row of counter settings for Table Storage, with partition and row keys from
 * TableServiceEntity. It supports custom serialization by copying every public property into and
 * out of SerializationInfo by name.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.RolesPerfMonDAL
{
    [Serializable()]
    public class CounterSettingsDataModel : TableServiceEntity, ISerializable
    {
        public string CounterName { get; set; }
        public int PollingInterval { get; set; }
        public int IncThreshold { get; set; }
        public int DecThreshold { get; set; }
        public int PaddingSeconds { get; set; }
        public int PriorityLevel { get; set; }
        public int LongInterval
        {
            get { return _longInterval; }
            set { _longInterval = value; }
        }
        public int ShortInterval
        {
            get { return _shortInterval; }
            set { _shortInterval = value; }
        }
        public int FastAttack
        {
            get { return _fastAttack; }
            set { _fastAttack = value; }
        }
        public int SpinUpDelay
        {
            get { return _spinUpDelay; }
            set { _spinUpDelay = value; }
        }


        /// <summary>
        /// Field initializers run for every constructor, so these defaults remain wherever no value
        /// is supplied, including properties missing from serialized data.
        /// </summary>
        private int _longInterval = 120;
        private int _shortInterval = 60;
        private int _fastAttack = 15;
        private int _spinUpDelay = 15;


        #region Constructors

        public CounterSettingsDataModel(String partitionKey, String rowKey)
            : base(partitionKey, rowKey)
        {
        }

        public CounterSettingsDataModel()
        {
        }

        #endregion

        #region ISerializable Members

        public CounterSettingsDataModel(SerializationInfo info, StreamingContext ctxt)
        {
            var enumerator = info.GetEnumerator();
            while(enumerator.MoveNext())
            {
                var entry = enumerator.Current;
                // GetType finds properties of the runtime type. An entry whose name matches no
                // public settable property makes this throw, so the serialized data must come from
                // GetObjectData of a matching type.
                var property = GetType().GetProperty(entry.Name);
                property.SetValue(this, entry.Value, null);
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Uses the static type, so inherited public properties such as PartitionKey, RowKey
            // and Timestamp are written too, but properties added by a subclass are not.
            var aProps = typeof(CounterSettingsDataModel).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach(var prop in aProps)
            {
            info.AddValue(prop.Name, prop.GetValue(this, null));
            }
        }
        #endregion
    }
}
