/*
 * Declares a handler for events whose argument type derives from BaseEventArgs, taking the sender
 * and the event.
 */
using Utils;

namespace welveTo {
    public interface ISubscriber<T> where T : BaseEventArgs {
        void HandleEvent(object sender, T e);
    }
}
