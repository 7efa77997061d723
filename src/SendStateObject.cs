using System.Net.Sockets;

namespace EvdeRex
{
    /// <summary>
    /// Per-send state that links a socket and its buffer progress to the owning SendWorker.
    /// </summary>
    class SendStateObject
    {
        /// <summary>  
        /// 处理数据的Socket  
        /// </summary>  
        public Socket workSocket;
        /// <summary>  
        /// 发送数据的缓冲区  
        /// </summary>  
        public byte[] buffer;
        /// <summary>  
        /// 已发送的数据数  
        /// </summary>  
        public int bytesSent;
        /// <summary>  
        /// 要发送的数据的大小  
        /// </summary>  
        public int dataSize;
        /// <summary>  
        /// 对应的发送线程，用于在广播时找到对应的发送线程  
        /// </summary>  
        public SendWorker sendWorker;
    }
}
