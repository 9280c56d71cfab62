/*
 * Keeps one process-wide sync configuration in a static field and hands its parts to the rest of
 * the library through static accessors.
 */
using System;
using System.Collections.Generic;
using quaritor.Neptune.Sync.Remote;

namespace quaritor.Neptune.Sync
{
    public class NeptuneSync
    {
        static SyncConfig _config { get; set; }

        internal static IServerInvoker ServerInvoker => _config.ServerInvoker;
        internal static IPayloadInjector PayloadInjector => _config.PayloadInjector;
        internal static Type StoreDeltaType => _config.StoreDeltaType;
        internal static Dictionary<string, string> APIFunctionMap => _config.APIFunctionMap;
        public static SyncConfig Config => _config;

        /// <summary>
        /// Call this before anything reads the internal accessors, because they dereference _config
        /// and throw NullReferenceException while it is null. A second call replaces the
        /// configuration for every reader.
        /// </summary>
        public static void Init(SyncConfig config)
        {
            _config = config;
        }
    }
}
