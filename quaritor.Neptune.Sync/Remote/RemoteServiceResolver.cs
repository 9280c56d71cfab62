/*
 * Talks to the table resolver function: it fetches records by id and sends local deltas to be
 * resolved. Each call serializes a payload, passes it through the payload injector and invokes the
 * function named by SYNC_TABLE_RESOLVER_ID. Invoke and parse failures become error responses
 * instead of exceptions.
 */
using Newtonsoft.Json;
using quaritor.Neptune.Sync.DataObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
    [Serializable]
    public class Response
    {
        public object[] Datas { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Each closed generic type has its own copy of SYNC_TABLE_RESOLVER_ID, so changing it for one
    /// TStoreDelta leaves the others unchanged.
    /// </summary>
    [Serializable]
    public class RemoteServiceResolver<TStoreDelta> where TStoreDelta : IStoreDelta
    {
        public static string SYNC_TABLE_RESOLVER_ID = "SYNC_TABLE_RESOLVER";

        public const int CAPACITY_DELAY_MS = 100;

        /// <summary>
        /// Forwards to the response-list overload with no select fields, then flattens every
        /// response's Datas into one list.
        /// </summary>
        public static async Task<List<T>> GetTableDataAsyncTask<T>(string accountName, AccessCredentials credentials, string credentialToken, List<string> ids, Action<Response, int, int, T[]> onProgressCallback = null)
        {
            // Entries come back as JSON tokens, which are converted to T; a failed response has no
            // Datas and adds nothing.
            return (from x in await GetTableDataAsyncTask<T>(accountName, credentials, credentialToken, ids, new string[] { }, onProgressCallback)
                    from y in x.Datas ?? new object[0]
                    select y is Newtonsoft.Json.Linq.JToken token ? token.ToObject<T>() : (T)y).ToList();
        }

        /// <summary>
        /// An empty id list makes no call and returns an empty list. Each pass sends every id not
        /// yet counted, so a successful pass ends the loop; five ids give one call with five ids.
        /// </summary>
        public static async Task<List<Response>> GetTableDataAsyncTask<T>(string accountName, AccessCredentials credentials, string credentialToken, List<string> itemids, string[] selectFields, Action<Response, int, int, T[]> onProgressCallback = null)
        {
            List<Response> responses = new List<Response>();

            int count = 0;
            while (count < itemids.Count)
            {
                var ids = itemids.Skip(count).ToArray();

                var payload = new
                {
                    ids = ids,
                    selectFields = selectFields
                };
                var pstring = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None);
                pstring = RemoteServiceOp.PayloadInjector.InjectBasics(pstring);

                var invokeResponse = await RemoteServiceOp.ServerInvoker.Invoke(NeptuneSync.APIFunctionMap[SYNC_TABLE_RESOLVER_ID], credentials, pstring);
                // A failed invoke ends the loop with its error response, as the call sent every id
                // left.
                if (invokeResponse.Code != 0)
                {
                    responses.Add(new Response { Code = invokeResponse.Code, Message = "LAMBDA_INVOKE_ERROR(" + invokeResponse.Message + ")" });
                    break;
                }

                // The payload is first read as a resolver reply only to check Success, then read
                // again below as a Response to collect Datas.
                var convError = ParseTableResponse(invokeResponse.JsonPayload, out TableResolverResponse<TStoreDelta> remoteResponse);

                if (convError != null)
                {
                    // Code is 0 here because nonzero invoke codes were handled above, so only its
                    // Message tells this error entry apart.
                    responses.Add(new Response { Code = invokeResponse.Code, Message = "JSON_PARSE_ERROR(" + convError.Message + ")" });
                    break;
                }
                else if (!remoteResponse.Success)
                {
                    // An unsuccessful resolver reply adds an empty Response and ends the loop.
                    responses.Add(new Response());
                    break;
                }

                try
                {
                    var parsedResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Response>(invokeResponse.JsonPayload);
                    responses.Add(parsedResponse);
                    // Progress reports how many ids were handled before this batch and the total
                    // id count; the item array is always null.
                    onProgressCallback?.Invoke(parsedResponse, count, itemids.Count, null);
                }
                catch (Exception e)
                {
                    // A payload that passed the resolver check but does not fit the Response shape
                    // is recorded as an error entry, and the count still advances.
                    responses.Add(new Response { Code = 790531, Message = "GETLOGDATA_PARSE_ERROR[" + e.Message + "]" });
                }
                count += ids.Length;
            }

            return responses;
        }

        /// <summary>
        /// Sends a table's deltas with the sync time and key names, and returns the resolver's
        /// reply; an invoke failure yields a fresh response carrying the error message.
        /// </summary>
        public static async Task<TableResolverResponse<TStoreDelta>> SendToResolveTable(string accountName, AccessCredentials credentials, TableMapInfo tableMapInfo, long syncTimeNowUnix, List<DeltaDTO> deltas)
        {
            TableResolverResponse<TStoreDelta> deserializedResponse = null;

            var reqPayload = new
            {
                requestTimestamp = syncTimeNowUnix,
                tableName = tableMapInfo.TableName,
                primeKeyName = tableMapInfo.PrimaryKey,
                sortKeyName = tableMapInfo.SortKey,
                deltas = deltas
            };
            // The payload is indented so the debug log below is readable, and that extra
            // whitespace is part of what is sent.
            var preqdata = Newtonsoft.Json.JsonConvert.SerializeObject(reqPayload, Newtonsoft.Json.Formatting.Indented);
            preqdata = RemoteServiceOp.PayloadInjector.InjectBasics(preqdata);
            Logger.Debug("SendToResolveTable: " + preqdata);

            // server supplied, just send to invoker
            var invokeResponse = await RemoteServiceOp.ServerInvoker.Invoke(NeptuneSync.APIFunctionMap[SYNC_TABLE_RESOLVER_ID], credentials, preqdata);
            Logger.Debug("SendToResolveTable: " + invokeResponse.JsonPayload);

            if (invokeResponse.Code != 0)
            {
                deserializedResponse = new TableResolverResponse<TStoreDelta>();
                deserializedResponse.Messages.Add("LAMBDA_INVOKE_ERROR(" + invokeResponse.Message + ")");
                return deserializedResponse;
            }
            // A parse failure is reported through the Messages of the returned response, so the
            // returned exception is not needed here.
            ParseTableResponse(invokeResponse.JsonPayload, out deserializedResponse);
            return deserializedResponse;
        }

        /// <summary>
        /// Returns null and the parsed reply on success, or the caught exception plus a new reply
        /// whose Messages hold the parse error.
        /// </summary>
        private static Exception ParseTableResponse(string json, out TableResolverResponse<TStoreDelta> response)
        {
            try
            {
                response = Newtonsoft.Json.JsonConvert.DeserializeObject<TableResolverResponse<TStoreDelta>>(json);
                return null;
            }
            catch (Exception e)
            {
                response = new TableResolverResponse<TStoreDelta>();
                response.Messages.Add("JSON Parse Error: " + e.Message);
                return e;
            }
        }
    }
}
