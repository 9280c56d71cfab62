/*
 * Events carry a subject type for routing and an id for filtering.
 */
using System;
namespace quaritor.Neptune
{
    public interface IEvent
    {
        Type TypeSubject { get; set; }
        object EventId { get; set; }
    }
}
