using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
    public static class UserTableQueries
    {
        /// <summary>
        /// Fetches only the sort keys of live records modified at or after sinceTimeStamp.
        /// </summary>
        public static async Task<QueryResponse<T>> QueryRemoteTableChangesSince<T>(string identityId, AccessCredentials accessCredentials, List<string> localChangedIds, long sinceTimeStamp, TableMapInfo tableMapInfo, Action<QueryResponse<T>, int, int> onQueryResponse = null)
        {
            // create the conditions
            var conditions = new object[2]
            {
                // get all items that have been modified since the last sync
                new { Op = "GTE", Args = new object[] { "modified_at", sinceTimeStamp } },
                // get all active items
                new { Op = "LT", Args = new object[] { "_deleted_at", "modified_at" } }
            };

            // if there were updated items on the device, we don't want the server to send them back, since those will overwrite local data
            // we're better off doing this than sending back udatedAt times
            if (localChangedIds != null && localChangedIds.Count > 0)
            {
                // Added after the live-record filter, which stays.
                var excludeLocalChanges = new { Op = "NIN", Args = new object[] { tableMapInfo.SortKey, localChangedIds } };
                Array.Resize(ref conditions, conditions.Length + 1);
                conditions[conditions.Length-1] = excludeLocalChanges;
            }
            
            // *** make the secure dynamo db request ***
            var queryResponse = await RemoteServiceQuery.QueryTableDataAsyncTask<T>(identityId, accessCredentials, tableMapInfo.TableName, tableMapInfo.PrimaryKey, tableMapInfo.SortKey,
                null, new string[] { tableMapInfo.SortKey } ,  conditions,
                (response, index, total, items ) =>
                {
                    if (response.ErrorCode != 0)
                    {
                        Logger.Error($"QueryRemoteTableChangesSince: Error: {response.ErrorMessage}");
                    }
                    onQueryResponse?.Invoke(response, index, total);
                });
            Logger.Debug($"QueryRemoteTableChangesSince: Need to do error handling");
            // Errors are only logged per page; the caller must check ErrorCode.
            return queryResponse;
        }

        /// <summary>
        /// Deleted records have _deleted_at set to at least modified_at, so the GTE comparison
        /// selects them.
        /// </summary>
        public static async Task<QueryResponse<T>> QueryRemoteTableDeletedSince<T>(string identityId, AccessCredentials accessCredentials, long sinceTimeStamp, TableMapInfo tableMapInfo, Action<QueryResponse<T>, int, int> onQueryResponse = null)
        {
            // create the conditions
            var conditions = new object[2]
            {
                // get all deleted items -- although '_deleted_at' starts out as a zero-value timestamp, when deleted,
                // it gets set to the last modified date and saved to the server
                new { Op = "GTE", Args = new object[] { "_deleted_at", "modified_at" } },
                new { Op = "GTE", Args = new object[] { "modified_at", sinceTimeStamp } },
            };

            // *** make the secure dynamo db request ***
            var queryResponse = await RemoteServiceQuery.QueryTableDataAsyncTask<T>(identityId, accessCredentials, tableMapInfo.TableName, tableMapInfo.PrimaryKey, tableMapInfo.SortKey, null, new string[] { tableMapInfo.SortKey }, conditions,
                (response, index, total, items) =>
                {
                    if (response.ErrorCode != 0)
                    {
                        Logger.Error($"QueryRemoteTableChangesSince: Error: {response.ErrorMessage}");
                    }
                    onQueryResponse?.Invoke(response, index, total);
                });
            Logger.Debug($"QueryRemoteTableChangesSince: Need to do error handling");
            return queryResponse;
        }
    }
}
