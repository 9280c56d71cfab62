/*
 * Validates and stores what NeptuneSync.Init needs: the server invoker, the payload injector, the
 * delta type and the API function map. The constructor checks for nulls first, then checks that
 * the delta type implements IStoreDelta, then checks that the map holds the two required keys.
 * Fields are assigned only after every check passes, so an invalid argument throws before anything
 * is stored.
 */
using System;
using System.Collections.Generic;
using quaritor.Neptune.Sync.Remote;
using quaritor.Neptune.Sync.DataObjects;

public class SyncConfig
{
    /// <summary>
    /// The constructor replaces this empty map with its argument. The instance therefore shares the
    /// caller's dictionary rather than holding a copy.
    /// </summary>
    public Dictionary<string, string> APIFunctionMap = new Dictionary<string, string>();
    public Type StoreDeltaType;

    public IServerInvoker ServerInvoker;
    public IPayloadInjector PayloadInjector;

    public SyncConfig(IServerInvoker serverInvoker, IPayloadInjector payloadInjector, Type storeDeltaType, Dictionary<string, string> apiFunctionMap)
    {
        EnsureNotNull(serverInvoker, nameof(serverInvoker));
        EnsureNotNull(payloadInjector, nameof(payloadInjector));
        EnsureNotNull(storeDeltaType, nameof(storeDeltaType));
        EnsureNotNull(apiFunctionMap, nameof(apiFunctionMap));

        // These checks run after the null checks, so ContainsKey is never called on a null map.
        EnsureDeltaType(storeDeltaType);
        ValidateApiFunctionMap(apiFunctionMap);

        StoreDeltaType = storeDeltaType;
        ServerInvoker = serverInvoker;
        PayloadInjector = payloadInjector;
        APIFunctionMap = apiFunctionMap;
    }

    void EnsureNotNull(object obj, string name)
    {
        if(obj == null)
        {
            throw new ArgumentNullException(name, $"The {name} cannot be null");
        }
    }
    void EnsureDeltaType(Type storeDeltaType)
    {
        if(!typeof(IStoreDelta).IsAssignableFrom(storeDeltaType))
        {
            throw new ArgumentException("The type passed in must implement the IStoreDelta interface");
        }
    }
    static void ValidateApiFunctionMap(Dictionary<string, string> apiFunctionMap)
    {
        // Only the presence of the two keys is required. Their mapped function names are not
        // inspected.
        EnsureMapKey(apiFunctionMap, RemoteServiceResolver<object>.SYNC_TABLE_RESOLVER_ID);
        EnsureMapKey(apiFunctionMap, RemoteServiceQuery.SYNC_QUERY_TABLE_ID);
    }
    static void EnsureMapKey(Dictionary<string, string> apiFunctionMap, string key)
    {
        if (apiFunctionMap.ContainsKey(key)) { return; }
        throw new ArgumentException($"ApiFunctionMap must contain the key {key}");
    }
}
