/*
 * Stand-in for the CMS's dynamic data store, with just the members that the library calls. The
 * records are kept in memory for the life of the process; nothing is written to a database.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Data
{
    // A record's identity in the store; two records are the same when their Identity is.
    public class Identity
    {
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        Identity Id { get; set; }
    }

    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyCreateStore { get; set; }
        public bool AutomaticallyRemapStore { get; set; }
    }

    public class EPiServerDataIndexAttribute : Attribute
    {
    }

    public class DynamicDataStore
    {
        List<IDynamicData> _records = new List<IDynamicData>();

        // Callers get a copy, so a save on another thread does not change what they read.
        public IQueryable<T> Items<T>()
        {
            lock (_records)
                return _records.OfType<T>().ToList().AsQueryable();
        }

        // A new record gets an Identity; a record saved again replaces the one with its Identity.
        public void Save(IDynamicData value)
        {
            lock (_records)
            {
                if (value.Id == null)
                    value.Id = new Identity();
                _records.RemoveAll(r => r.Id == value.Id);
                _records.Add(value);
            }
        }
    }

    public class DynamicDataStoreFactory
    {
        public static readonly DynamicDataStoreFactory Instance = new DynamicDataStoreFactory();

        Dictionary<Type, DynamicDataStore> _stores = new Dictionary<Type, DynamicDataStore>();

        // Null until a store for the type was created.
        public DynamicDataStore GetStore(Type type)
        {
            return _stores.GetValueOrDefault(type);
        }

        public DynamicDataStore CreateStore(Type type)
        {
            return _stores[type] = new DynamicDataStore();
        }
    }
}
