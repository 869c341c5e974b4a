/*
 * Contract for any component that handles a received generic message.
 */
using Common.Client.Messages;

namespace Common.Client.Interfaces
{
    public interface IProcessMessage
    {
        void ProcessMessage(GenericMessage message);
    }
}
