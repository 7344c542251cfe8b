/*
 * Publishes flash progress to subscribers through three events: Started and Finished carry no
 * data, while Notification carries a FlashOperationEventArgs subclass chosen by which Raise method
 * is called. Each Raise method invokes its event with this object as the sender.
 */
using System;

namespace Jalterex.FirmwareUpdater.Events
{
    public sealed class FlashOperationEvents
    {
        public event EventHandler Started;

        public event EventHandler Finished;

        /// <summary>
        /// Subscribers tell notification kinds apart by testing the runtime type of the argument,
        /// since all share this one event.
        /// </summary>
        public event EventHandler<FlashOperationEventArgs> Notification;

        /// <summary>
        /// The null-conditional call makes raising a no-op when nobody has subscribed.
        /// </summary>
        public void RaiseStarted() => Started?.Invoke(this, EventArgs.Empty);

        public void RaiseFinished() => Finished?.Invoke(this, EventArgs.Empty);

        public void RaiseError(FlashOperationState state, Exception exception) =>
            Notification?.Invoke(this, new FlashOperationErrorEventArgs(state, exception));

        public void RaiseProgress(FlashOperationState state, int index, int count) =>
            Notification?.Invoke(this, new FlashOperationProgressEventArgs(state, index, count));

        public void RaiseStart(FlashOperationState state) =>
            Notification?.Invoke(this, new FlashOperationStartEventArgs(state));

        public void RaiseCompleted(FlashOperationState state) =>
            Notification?.Invoke(this, new FlashOperationCompletedEventArgs(state));

        public void RaiseFailed(FlashOperationState state) =>
            Notification?.Invoke(this, new FlashOperationFailedEventArgs(state));
    }
}
