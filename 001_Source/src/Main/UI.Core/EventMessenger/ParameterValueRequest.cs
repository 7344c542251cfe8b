using System;

namespace UI.Core.EventMessenger
{
    /// <summary>Asks for the value of one parameter; the recipient registered for that parameter answers by setting <see cref="Value"/>.</summary>
    public sealed class ParameterValueRequest
    {
        public ParameterValueRequest(int parameterId)
        {
            ParameterId = parameterId;
        }

        public int ParameterId { get; }

        public object Value { get; set; }
    }

    public static class ParameterValueMessengerExtensions
    {
        /// <summary>Registers <paramref name="recipient"/> to answer each <see cref="ParameterValueRequest"/> for <paramref name="parameterId"/> with <paramref name="valueSelector"/>; held weakly, as the messenger holds recipients.</summary>
        public static void Register<TRecipient>(this Messenger messenger, TRecipient recipient, Func<TRecipient, object> valueSelector, int parameterId) where TRecipient : class
        {
            var weakRecipient = new WeakReference(recipient);
            messenger.Register<ParameterValueRequest>(recipient, request =>
            {
                if (request.ParameterId == parameterId && weakRecipient.Target is TRecipient target)
                {
                    request.Value = valueSelector(target);
                }
            });
        }
    }
}
