/*
 * Holds one client connection's socket, frame parser and session state; its SafeGuard's AES key
 * decides whether sendDataByEncrtyped encrypts replies.
 */
using System.Net.Sockets;
using CommonClassLib;

namespace AuthCommon
{
    /// <summary>
    /// The state of one client connection of a ClientWaiter.
    /// </summary>
    public class RecvStateObject
    {
        public Socket workSocket;
        public NetInfoParserV2 parser;
        public object implProcessState;
        public string remoteIPPort;
        public bool isEncryptedSession;
        public SafeGuard safeGurad = new SafeGuard();
        public byte[] buffer;
        public byte[] sendBuffer;
        internal int closed;
    }

    public class SafeGuard
    {
        /// <summary>
        /// While null, sendDataByEncrtyped sends the text unencrypted.
        /// </summary>
        public AESUtil aesUtil;
    }
}
