/*
 * Part of a store class that is generic over its connection type T. It holds static logging hooks,
 * a command queue, a result observer and the reference that supplies the connection.
 */
using System;
using quaritor.Mediation.CommandPattern;
using quaritor.Neptune.Store;

namespace quaritor.Neptune.Stores.Database.SQLLite
{
    public partial class NeptuneSQL<T> : INeptuneStore
    {
        /// <summary>
        /// The default handler does nothing, so informational messages are dropped until a handler
        /// is assigned. Static members belong to each closed NeptuneSQL&lt;T&gt;, so each T keeps
        /// its own pair of hooks.
        /// </summary>
        public static Action<string> Log { get; set;  } = msg => {};
        public static Action<string> LogError { get; set; } = Logger.LogError;
        public readonly CommandQueue Queue = new CommandQueue();

        public EventSubjectController<StoreResult> StoreObserver { get; private set; }

#region IConnectionInterface
        IConnectionReference<T> _connectionReference;
        readonly object _queueLock = new object();
        public T Connection => _connectionReference.Connection;
        void OnError(IResponseDTO response, string message)
        { LogError($"SQLLiteConnectionInteface.Error: Code[{response.ErrorCode}] responseMessage[{response.ErrorMessage}] Message[{message}]"); }
#endregion
    }
}
