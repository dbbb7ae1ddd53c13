// Stand-in for Prism's event aggregator (Prism.Core is not served here): publish and subscribe in
// process.
namespace Prism.Events;

/// <summary>
/// The base of every event the aggregator holds.
/// </summary>
public abstract class EventBase
{
}

/// <summary>
/// An event carrying one payload to every subscriber, on the publisher's thread.
/// </summary>
public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _subscribers = [];

    public void Subscribe(Action<TPayload> action)
    {
        lock (_subscribers)
        {
            _subscribers.Add(action);
        }
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_subscribers)
        {
            subscribers = _subscribers.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            subscriber(payload);
        }
    }
}

public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

/// <summary>
/// Keeps one event object per event type.
/// </summary>
public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = [];

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEventType), out var existing))
            {
                existing = new TEventType();
                _events[typeof(TEventType)] = existing;
            }

            return (TEventType)existing;
        }
    }
}
