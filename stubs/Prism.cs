// Stand-in for the Prism library (Microsoft.Practices.Prism), which no registry serves here.
// It holds only the members that the program calls, written from those callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Microsoft.Practices.Prism.Events
{
    /// <summary>
    /// Hands out one shared event instance per event type.
    /// </summary>
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : new();
    }

    /// <summary>
    /// Keeps one instance of each event type, made on its first request.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> _events = new Dictionary<Type, object>();

        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            lock (_events)
            {
                object existing;
                if (!_events.TryGetValue(typeof(TEvent), out existing))
                {
                    existing = new TEvent();
                    _events.Add(typeof(TEvent), existing);
                }
                return (TEvent)existing;
            }
        }
    }

    /// <summary>
    /// An event whose subscribers are called, on the publishing thread, with each published payload.
    /// </summary>
    public class CompositePresentationEvent<TPayload>
    {
        private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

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
}

namespace Microsoft.Practices.Prism.Logging
{
    public enum Category
    {
        Exception,
        Info,
    }

    public enum Priority
    {
        None,
    }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }

    /// <summary>
    /// Writes each entry as a line to the console.
    /// </summary>
    public class TextLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority)
        {
            Console.WriteLine("{0}: {1}", category, message);
        }
    }
}

namespace Microsoft.Practices.Prism.ViewModel
{
    /// <summary>
    /// Base class for objects that tell bindings when a property changes.
    /// </summary>
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged; a null name means that all properties changed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
