/*
 * Routes events to callbacks registered either for a subject type and event id or for every event.
 * AddOnEventListener puts a typed listener in a per-type list inside a dictionary, and an untyped
 * one in a separate catch-all list. Invoke takes the subject type from the event or as an
 * argument. It first calls every catch-all listener, then only those listeners under that type
 * whose stored id equals the event's id. Both collections are instance state that every call reads
 * and changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;


namespace quaritor.Neptune
{
    public class EventSubjectController<T> where T : IEvent
    {
        /// <summary>
        /// Holds one registration; catch-all entries leave TypeSubject and EventId null.
        /// </summary>
        private class EventObserver
        {
            public Type TypeSubject { get; set; }
            public object EventId { get; set; }
            public Action<T> OnEvent { get; set; }

            internal EventObserver(Action<T> onEvent, object eventId = null, Type subjectType = null)
            {
                this.EventId = eventId;
                this.TypeSubject = subjectType; 
                this.OnEvent = onEvent;
            }

            public static EventObserver Create<TSubject>(object eventId, Action<T> onEvent)
            {
                return Create(typeof(TSubject), eventId, onEvent);
            }
            

            public static EventObserver Create(Type subjectType, object eventId, Action<T> onEvent)
            {
                return new EventObserver(onEvent, eventId, subjectType);
            }
        }

        /// <summary>
        /// Keyed by subject type; each list keeps registration order and keeps duplicates, so a
        /// callback registered twice is called twice.
        /// </summary>
        private readonly Dictionary<Type, List<EventObserver>> _eventObservers
            = new Dictionary<Type, List<EventObserver>>();
        private readonly List<EventObserver> _allEventObservers = new List<EventObserver>();
        public void AddOnEventListener<TSubject>(object eventId, Action<T> onEvent)
        {
            AddOnEventListener(typeof(TSubject), eventId, onEvent);
        }
        
        /// <summary>
        /// Creates the list for a type on its first registration. Ids are later compared with
        /// object.Equals, so a boxed int 5 matches another int 5 but not a long 5.
        /// </summary>
        public void AddOnEventListener(Type subjectType, object eventId, Action<T> onEvent)
        {
            if (!_eventObservers.ContainsKey(subjectType))
            {
                _eventObservers[subjectType] = new List<EventObserver>();
            }

            _eventObservers[subjectType].Add(
                EventObserver.Create(subjectType, eventId, onEvent));
        }


        public void AddOnEventListener(Action<T> onEvent)
        {
            _allEventObservers.Add(new EventObserver(onEvent));
        }


        /// <summary>
        /// Throws when the event has no subject type, since that type is the dictionary key.
        /// </summary>
        public void Invoke(T iEvent)
        {
            if (iEvent.TypeSubject == null)
            {
                throw new Exception("EventSubjectController: TypeSubject is null");
            }
            Invoke(iEvent.TypeSubject, iEvent);
        }

        public void Invoke(Type type, T iEvent)
        {
            // Copies are walked, so a listener may add listeners while an event is dispatched.
            _allEventObservers.ToList().ForEach(
                x => x.OnEvent(iEvent));
            
            // Events of a type with no typed listeners have still reached the catch-all listeners
            // above.
            if (!_eventObservers.ContainsKey(type))
                return;

            foreach (var eventObserver in _eventObservers[type].ToList())
            {
                // Static Equals treats two nulls as equal, so a listener registered with a null id
                // receives events whose id is null.
                if (Equals(eventObserver.EventId, iEvent.EventId))
                {
                    eventObserver?.OnEvent.Invoke(iEvent); 
                }
            }
        }
    }
}
