/*
 * Describes how a local type maps to a remote table and collects those descriptions into a map
 * keyed by type name.
 */
using System;
using System.Collections.Generic;

namespace quaritor.Neptune.Sync.Remote
{
    [Serializable]
    public class TableMapInfo
    {
        public Type Type;
        public string TableName;
        public string PrimaryKey;
        public string SortKey;

        public static TableMapInfo From<T>(string tableName, string primaryKey)
        {
            // The sort key name is whatever SyncId reports as the sync id name for T.
            return new TableMapInfo { Type = typeof(T), TableName = tableName, PrimaryKey = primaryKey, SortKey = SyncId.GetSyncIdName<T>() };
        }
    }

    [Serializable]
    public class TableOnlineNameMap: Dictionary<string, TableMapInfo>
    {
        public TableOnlineNameMap(params TableMapInfo[] mappings)
        {
            foreach (var mapping in mappings)
            {
                // Keys are short type names without their namespace, so two mapped types that
                // share a name make Add throw.
                Add(mapping.Type.Name, mapping);
            }
        }
    }
}
