/*
 * Declares the operations for fanning market data out to socket clients: each contract's raw byte
 * payloads are routed to the sockets subscribed to it, where a subscription pairs a contract with
 * a one-byte stage. Clients are added, subscribed, unsubscribed and removed by their Socket, and
 * snapshot, implied and stat updates are recorded per contract alongside the live dispatch calls.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Windows.Forms;

namespace EvdeRex
{
    public interface Dispatcher
    {

        void dispatchMarket(string contract, byte[] marketData);
        IEnumerable<byte> getClientStages(string contract);

        void dispatchToAllClient(byte[] marketData, byte dataType);
        /// <summary>
        /// needFilter defaults to true, so callers that omit it get the implementation's filtered
        /// path.
        /// </summary>
        void dispatchToAllStageSub(string contract, byte[] marketData, byte dataType, bool needFilter = true);
        void dispatchToStageSub(string contract, byte stage, byte[] snapData, byte dataType);
        void UpdateSnapInfo(string contract, byte[] marketData);
        void UpdateImpliedInfo(string contract, byte[] statData);
        void UpdateStatInfo(string contract, byte[] statData);

        void sendMarketSnapshot(Socket socket);
        void addMarketClient(Socket socket, List<string> contracts, RecvStateObjectWrap recvStateObjectWrap);

        /// <summary>
        /// This overload and the next take the same contracts either as a List or as a HashSet,
        /// with one stage byte for all of them.
        /// </summary>
        void subscribeContract(Socket socket, List<string> contracts, byte stage);
        void subscribeContract(Socket socket, HashSet<string> contractSet, byte stage);

        void subscribeBroker(Socket socket, string contract);

        // 发送当前最新的挂单队列信息
        void sendCurrentBrokerQueue(Socket socket, string contract);

        void sendRecentMarket(Socket socket, HashSet<string> contractSet);

        void unsubscribeContract(Socket socket, List<string> contracts);

        bool isNoClient();
        /// <summary>
        /// Looks up the SendWorker bound to this socket.
        /// </summary>
        SendWorker getSendWorker(Socket socket);

        //发送最大堆积show数据
        Dictionary<string, string[]> getNowMaxPendingPacket();

        void removeClient(Socket clientSocket);
        void stop();

        void pushData(byte[] netData, byte dataType);
    }
}
