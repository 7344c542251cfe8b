/*
 * Delivers messages by type through one shared instance. Register stores the handler with a weak
 * reference to its recipient. Send drops the entries whose recipient was collected and calls the
 * rest after leaving the lock. The parameter overload uses this so that a recipient can answer
 * value requests for one parameter id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UI.Core.EventMessenger
{
    /// <summary>Hands each message sent to the recipients registered for its type; recipients are held weakly.</summary>
    public sealed class Messenger
    {
        private readonly List<Tuple<WeakReference, Type, Delegate>> _handlers = new List<Tuple<WeakReference, Type, Delegate>>();

        public static Messenger Instance { get; } = new Messenger();

        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            lock (_handlers)
            {
                _handlers.Add(Tuple.Create(new WeakReference(recipient), typeof(TMessage), (Delegate)action));
            }
        }

        /// <summary>Registers <paramref name="recipient"/> to answer each <see cref="ParameterValueRequest"/> for <paramref name="parameterId"/> with <paramref name="valueSelector"/>.</summary>
        public void Register<TRecipient>(TRecipient recipient, Func<TRecipient, object> valueSelector, int parameterId) where TRecipient : class
        {
            var weakRecipient = new WeakReference(recipient);
            // The lambda reads the weak reference rather than the recipient, so the stored
            // delegate does not keep the recipient alive.
            Register<ParameterValueRequest>(recipient, request =>
            {
                if (request.ParameterId == parameterId && weakRecipient.Target is TRecipient target)
                {
                    request.Value = valueSelector(target);
                }
            });
        }

        public void Send<TMessage>(TMessage message)
        {
            List<Tuple<WeakReference, Type, Delegate>> handlers;
            lock (_handlers)
            {
                _handlers.RemoveAll(x => !x.Item1.IsAlive);
                // Handlers registered for TMessage, or for a type it derives from or implements,
                // are chosen. They are called on a copy, so a handler may register or send without
                // changing the list being enumerated.
                handlers = _handlers.Where(x => x.Item2.IsAssignableFrom(typeof(TMessage))).ToList();
            }

            foreach (var handler in handlers)
            {
                ((Action<TMessage>)handler.Item3)(message);
            }
        }
    }
}
