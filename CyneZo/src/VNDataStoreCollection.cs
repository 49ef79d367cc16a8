using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// The stores of a session, one per store type.
    /// </summary>
    public class VNDataStoreCollection
    {
        private readonly Dictionary<VNDataStore.DataStoreType, VNDataStore> _stores = new Dictionary<VNDataStore.DataStoreType, VNDataStore>();

        public void Add(VNDataStore store)
        {
            _stores[store.Type] = store;
        }

        /// <summary>
        /// Null when the session has no store of that type.
        /// </summary>
        public VNDataStore Get(VNDataStore.DataStoreType type)
        {
            _stores.TryGetValue(type, out VNDataStore store);
            return store;
        }

        public IEnumerable<VNDataStore> All => _stores.Values;
    }
}
