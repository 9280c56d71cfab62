/*
 * Pipeline context that carries one sync run's state between steps: the subject type, item and id
 * lists, timestamps, credentials, table mapping and the deltas sent to or received from the
 * server. Every list starts empty except LocalSyncableObjects, which stays null until assigned.
 */
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Sync.Remote;
using System;
using System.Collections.Generic;
using System.Linq;

namespace quaritor.Neptune.Sync.DataObjects
{
    public class SyncOpData : BasePipelineContext, IItems
    {
        public Type SubjectType { get; set; }
        public List<string> Ids { get; set; } = new List<string>();
        public List<object> Items { get; set; } = new List<object>();
        public List<string> LocalChangedIds { get; set; } = new List<string>();
        public long SinceTimeStamp { get; set; }
        public long SyncAtTimestamp { get; set; }
        public List<string> RemoteChangedIds { get; set; } = new List<string>();
        public List<string> RemoteDeletedIds { get; set; } = new List<string>();
        public string IdentityId { get; set; }
        public AccessCredentials Credentials {  get; set; }
        public TableMapInfo TableMapInfo { get; set; }
        public ActionType ActionType { get; set; }
        public List<IStoreDelta> SendToServerDeltas { get; set; } = new List<IStoreDelta>();
        public List<IStoreDelta> RemoteDeltas { get; set; } = new List<IStoreDelta>();
        public List<ISyncableObject> LocalSyncableObjects { get; set; }

        public SyncOpData()
        {
 
        }

        public SyncOpData(Type type) 
        {
            SubjectType = type;
        }



        /// <summary>
        /// Enumerable.Cast throws InvalidCastException when an item is not a T, so callers must
        /// know what was stored in Items.
        /// </summary>
        public List<T> ItemsAs<T>()
        {
            return Items.Cast<T>().ToList();
        }

        /// <summary>
        /// Appends to Items rather than replacing it; a null list throws.
        /// </summary>
        public void AddRange<T>(List<T> items)
        {
            Items.AddRange(items.Cast<object>());
        }
    }
}
