/*
 * Keeps one raw message per thread: a value set on one thread is not seen on others, and
 * GetCurrentMessage returns null on a thread that never set one.
 */
using welvanix.core.framework.interfaces.communication;

namespace welvanix.core.framework.services.communication.messageBus
{
    public sealed class CurrentMessageService : Service, ICurrentMessage
    {
        [System.ThreadStatic]
        private static byte[] currentMessage;
        
        public byte[] GetCurrentMessage()
        {
            return currentMessage;
        }

        public void SetCurrentMessage(byte[] message)
        {
            currentMessage = message;
        }
    }
}
