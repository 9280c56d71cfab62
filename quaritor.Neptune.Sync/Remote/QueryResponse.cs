/*
 * Holds one reply page of a paged table query: the items, their count, error fields, and the token
 * that requests the next page.
 */
using System;

namespace quaritor.Neptune.Sync.Remote
{
    [Serializable]
    public class QueryResponse<T>
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int Count { get; set; }
        public T[] Items { get; set; }
        public string Exception { get; set; }
        public string NextToken { get; set; }
    }
}
