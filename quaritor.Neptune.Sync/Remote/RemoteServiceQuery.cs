/*
 * Runs a paged remote table query and gathers every page's items into a single response. It sends
 * one request per page until the server stops returning a next token or reports an error.
 */
using quaritor.Neptune.Sync.Remote;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
    [Serializable]
    public class RemoteServiceQuery
    {
        public static string SYNC_QUERY_TABLE_ID = "SYNC_TABLE_QUERY";

        public static async Task<QueryResponse<T>> QueryTableDataAsyncTask<T>(string accountName, AccessCredentials credentials, string tableName, string primeKeyName, string sortKeyName, string[] ids = null,
            string[] selectFields = null, 
            object conditions = null,
            Action<QueryResponse<T>,int,int,T[]> onProgressCallback = null)
        {
            bool hasMore = true;
            // The first request goes out with an empty token, and each later one echoes the token
            // from the previous page.
            var nextToken = "";

            List<T> items = new List<T>();
            QueryResponse<T> allResults = new QueryResponse<T>();

            while (hasMore)
            {
                var payload = new
                {
                    TableName = tableName,
                    PrimeKeyName = primeKeyName,
                    SortKeyName = sortKeyName,
                    Ids = ids,
                    SelectFields = selectFields,
                    Conditions = conditions,
                    NextToken = nextToken
                };
                var pstring = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None);
                pstring = RemoteServiceOp.PayloadInjector.InjectBasics(pstring);

                // The target function is looked up in NeptuneSync.APIFunctionMap under
                // SYNC_QUERY_TABLE_ID.
                var invokeResponse = await RemoteServiceOp.ServerInvoker.Invoke(NeptuneSync.APIFunctionMap[SYNC_QUERY_TABLE_ID], credentials, pstring);

                var response = ObjectJsonExtension.FromJson<QueryResponse<T>>(invokeResponse.JsonPayload);
                nextToken = response.NextToken;
                // An error page may arrive with no Items.
                response.Items = response.Items ?? new T[0];
                items.AddRange(response.Items);
                allResults = response;
                if (onProgressCallback != null)
                {
                    // The progress callback always receives index 0 and total 1, with only that
                    // page's items.
                    onProgressCallback(response, 0, 1, response.Items.ToArray());
                }
                // An error page ends the loop even if it carries a token.
                hasMore = !string.IsNullOrEmpty(nextToken) && response.ErrorCode == 0;
            }
            
            // Only Items spans all pages; ErrorCode, Count and NextToken are those of the last
            // page. For example, pages of 3 and 2 items give 5 Items, with Count taken from page
            // two.
            allResults.Items = items.ToArray();
            return allResults;
        }

    }
}
