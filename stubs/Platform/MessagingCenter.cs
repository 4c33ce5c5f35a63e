// Stand-in for Microsoft.Maui.Controls.MessagingCenter, public in MAUI before 10 and internal in the served
// Microsoft.Maui.Controls 10.0.100: a small working replacement with the members the app calls.
using System.Runtime.CompilerServices;

namespace Microsoft.Maui.Controls
{
    public static class MessagingCenter
    {
        record Subscription(WeakReference Subscriber, string Message, Type SenderType, Type ArgsType, Delegate Callback, object Source);

        static readonly List<Subscription> subscriptions = new();

        /// <summary>
        /// No null check on sender here, unlike MAUI's MessagingCenter, whose Send throws
        /// ArgumentNullException for a null sender.
        /// </summary>
        public static void Send<TSender>(TSender sender, string message) where TSender : class
            => Publish(sender, message, typeof(TSender), null, null);

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
            => Publish(sender, message, typeof(TSender), typeof(TArgs), args);

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
            => Add(subscriber, message, typeof(TSender), null, callback, source);

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
            => Add(subscriber, message, typeof(TSender), typeof(TArgs), callback, source);

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
            => Remove(subscriber, message, typeof(TSender), null);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
            => Remove(subscriber, message, typeof(TSender), typeof(TArgs));

        static void Add(object subscriber, string message, Type senderType, Type argsType, Delegate callback, object source)
        {
            lock (subscriptions)
                subscriptions.Add(new Subscription(new WeakReference(subscriber), message, senderType, argsType, callback, source));
        }

        static void Remove(object subscriber, string message, Type senderType, Type argsType)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive || (s.Subscriber.Target == subscriber && s.Message == message && s.SenderType == senderType && s.ArgsType == argsType));
        }

        static void Publish(object sender, string message, Type senderType, Type argsType, object args)
        {
            List<Subscription> matching;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
                // A subscriber to a base sender type also receives sends from derived types here,
                // unlike MAUI, which matches the sender type exactly.
                matching = subscriptions.FindAll(s => s.Message == message && s.ArgsType == argsType
                    && s.SenderType.IsAssignableFrom(senderType) && (s.Source == null || s.Source == sender));
            }
            foreach (Subscription s in matching)
            {
                if (s.Subscriber.Target == null) continue;
                if (argsType == null) s.Callback.DynamicInvoke(sender);
                else s.Callback.DynamicInvoke(sender, args);
            }
        }
    }
}
