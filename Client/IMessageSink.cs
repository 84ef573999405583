/*
 * Declares one method for sending a typed byte payload with a given length.
 */
namespace Perimeter.Client
{
    public interface IMessageSink
    {
        void SendPacked(string type, byte[] payload, int length);
    }
}
