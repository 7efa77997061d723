using System;
using System.Net.Sockets;

namespace EvdeRex
{
    /// <summary>
    /// Receive state: a 16-byte header is read first, then a body of msgSize bytes, switched by
    /// isForBodyLength.
    /// </summary>
    public class ReceiveStateObject
    {
        /// <summary>  
        /// 套接字  
        /// </summary>  
        public Socket workSocket;
        /// <summary>  
        /// 接收数据的缓冲区  
        /// </summary>  
        public byte[] buffer;
        /// <summary>  
        /// 当前已接收数据的大小  
        /// </summary>  
        public int bytesReceive;
        /// <summary>  
        /// 当前正在处理的包由多少字节组成  
        /// </summary>  
        public int msgSize;
        /// <summary>  
        /// 小缓冲，用于存放包头  
        /// </summary>  
        public byte[] innerBuffer = new byte[16];
        /// <summary>  
        /// 是否在接收包头  
        /// </summary>  
        public bool isForBodyLength = true;
    }
    /// <summary>
    /// 包膜对象，用于记录最后发送时间和接收时间
    /// </summary>
    public class RecvStateObjectWrap
    {
        public AuthCommon.RecvStateObject RecvStateObject { get; set; }
        public DateTime lastReceiveTime { get; set; }
        /// <summary>
        /// Updated after each successful send, including synchronous completions.
        /// </summary>
        public DateTime lastSendTime { get; set; }
    }
}
