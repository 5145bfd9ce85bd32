using System;
using System.Data;
using System.Runtime.Serialization;
using Neo.Core;

namespace cyviRix.Framework.NeoWrapper
{
    /// <summary>
    /// Carries the rows of an object store across WCF. It copies the store's DataSet when it is
    /// made, so it keeps the rows after the store is disposed.
    /// </summary>
    [DataContract]
    public class PrmDataSetSerializer : IDisposable
    {
        public PrmDataSetSerializer(IObjectStore objectStore, bool useBusinessObjects)
        {
            DataSet = objectStore.DataSet.Copy();
            UseBusinessObjects = useBusinessObjects;
        }

        [DataMember]
        public DataSet DataSet { get; private set; }

        /// <summary>
        /// Whether the reader should build business objects from the rows.
        /// </summary>
        [DataMember]
        public bool UseBusinessObjects { get; set; }

        /// <summary>
        /// Holds nothing to release: the copy stays with the serializer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
