/*
 * A concrete ValueChangedMessage<T> that hands its value straight to the base.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Core.Helpers;

public class MessageHelper<T> : ValueChangedMessage<T>
{
    public MessageHelper(T value) : base(value)
    {
    }
}
