/*
 * Generic connection contract: send TSend payloads, then drain received TRecv payloads from a
 * buffer.
 */
namespace Daybreak.IPC
{
    public interface IConnection<in TSend, out TRecv>
    {
        bool Connect();
        bool IsConnected();
        void Destroy();

        bool SendPayload(TSend payload);
        TRecv PopFromRecvBuffer();
        int GetPayloadCountInRecvBuffer();
        int GetServerProcessId();
    }
}
