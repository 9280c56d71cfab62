/*
 * Gives remote operations the invoker and payload injector configured on NeptuneSync, re-read on
 * every access.
 */
using quaritor.Neptune.Sync.Remote;
using System;

namespace quaritor.Neptune.Sync.Remote
{
    [Serializable]
    public class RemoteServiceOp
    {
        public static IServerInvoker ServerInvoker => NeptuneSync.ServerInvoker;
        public static IPayloadInjector PayloadInjector => NeptuneSync.PayloadInjector;
    }
}
