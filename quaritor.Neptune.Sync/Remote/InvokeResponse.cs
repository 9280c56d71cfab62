/*
 * Result of a remote call: a status code, a message, the returned JSON body and a list of further
 * messages.
 */
using System.Collections.Generic;

namespace quaritor.Neptune.Sync.Remote
{
    public class InvokeResponse
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public string JsonPayload { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
    }
}
