/*
 * Feature contract to get and set the current message, held as a raw byte array.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.communication
{
    [SuppressTracing]
    public interface ICurrentMessage : IFeature
    {
        byte[] GetCurrentMessage();
        void SetCurrentMessage(byte[] currentMessage);
    }
}
