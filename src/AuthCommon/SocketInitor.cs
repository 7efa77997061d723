using System;
using System.Net.Sockets;
using CommonClassLib;

namespace AuthCommon
{
    // Placeholder until the auth-link issue lands.
    public abstract class SocketInitor
    {
        public Socket receiveSocket;
        public NetDataState netDataState = new NetDataState();

        public SocketInitor(ZDLogger errLogger, string ip, string port, string retrySeconds, string heartbeatSeconds)
        {
        }

        public abstract void onConnectStateChange(int code, string state);
        public abstract void onTimeSendHeartbeat();
        public abstract void onMsgReady(byte[] rawMsg);

        public void start()
        {
            throw new NotImplementedException();
        }

        public void stop()
        {
            throw new NotImplementedException();
        }
    }

    public class NetDataState
    {
        public NetInfoParserV2 networkParser;
    }
}
