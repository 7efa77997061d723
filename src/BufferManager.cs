using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;

namespace EvdeRex
{
    /// <summary>
    /// Carves one large array into fixed-size slices for SocketAsyncEventArgs. Freed slice offsets
    /// are reused first, last freed first out. InitBuffer must be called before SetBuffer.
    /// </summary>
    class BufferManager
    {
        private readonly object lockOjbect = new object();
        private Int32 m_numBytes;
        private byte[] m_buffer;
        private Stack<Int32> m_freeIndexPool;
        private Int32 m_currentIndex;
        private Int32 m_bufferSize;

        public BufferManager(Int32 totalBytes, Int32 bufferSize)
        {
            m_numBytes = totalBytes;
            m_currentIndex = 0;
            m_bufferSize = bufferSize;
            m_freeIndexPool = new Stack<Int32>();
        }

        /// <summary>
        /// Initializes a byte array as a buffer for the socket operations
        /// </summary>
        /// <remarks>This method creates a byte array to be used as a buffer for the socket operations.
        /// This avoids the need to allocate and pin separate byte buffers for each connection that occurs.</remarks>
        public void InitBuffer()
        {
            m_buffer = new byte[m_numBytes];
        }
        /// <summary>
        /// Sets the buffer on a SocketAsyncEventArgs from the buffer pool
        /// </summary>
        /// <param name="args">SocketAsyncEventArgs on which to set the buffer</param>
        /// <returns>true if the buffer was successfully set, else false</returns>
        public Boolean SetBuffer(SocketAsyncEventArgs args)
        {
            lock (lockOjbect)
            {
                //当回收的池不为空时，则返回回收的位置
                if (m_freeIndexPool.Count > 0)
                {
                    args.SetBuffer(m_buffer, m_freeIndexPool.Pop(), m_bufferSize);  //返回出栈的位置
                }
                else//不然设置到缓冲区中
                {
                    // Refuses a new slice when fewer than bufferSize bytes remain. With 1024 bytes
                    // in total and a bufferSize of 256, the offsets 0, 256, 512 and 768 are handed
                    // out, and the fifth call returns false.
                    if ((m_numBytes - m_bufferSize) < m_currentIndex)
                    {
                        return false;
                    }
                    args.SetBuffer(m_buffer, m_currentIndex, m_bufferSize);
                    m_currentIndex += m_bufferSize;
                }
                return true;
            }
        }

        /// <summary>
        /// Frees a buffer that was used in a SocketAsyncEventArgs operation
        /// </summary>
        /// <param name="args">SocketAsyncEventArgs from which to free the buffer</param>
        public void FreeBuffer(SocketAsyncEventArgs args)
        {
            lock (lockOjbect)
            {

                //将done之后的bufferIndex进行缓存
                m_freeIndexPool.Push(args.Offset);
                //判断freeIndexPool中是否有相同的值，如果有则抛出异常
                // A detached args (already freed) or a duplicate offset is taken back out first.
                if (args.Buffer == null || m_freeIndexPool.GroupBy(item => item).Any(item => item.Count() != 1))
                {
                    m_freeIndexPool.Pop();
                    throw new BusinessException("Index is duplicate!");
                }
                // Detaches the args from the shared array so a stale args object cannot write into
                // a slice that has been handed to someone else.
                args.SetBuffer(null, 0, 0);
            }
        }
    }

    /// <summary>
    /// A thread-safe stack of reusable SocketAsyncEventArgs. The capacity only sizes the stack at
    /// the start and is not enforced as a limit. Pop on an empty pool throws
    /// InvalidOperationException.
    /// </summary>
    class SocketAsyncEventArgsPool
    {
        private Stack<SocketAsyncEventArgs> m_pool;

        /// <summary>
        /// Initializes the object pool to the specified size
        /// </summary>
        /// <param name="capacity">Maximum number of SocketAsyncEventArgs objects the pool can hold</param>
        public SocketAsyncEventArgsPool(Int32 capacity)
        {
            m_pool = new Stack<SocketAsyncEventArgs>(capacity);
        }

        /// <summary>
        /// Add a SocketAsyncEventArg instance to the pool
        /// </summary>
        /// <param name="item">SocketAsyncEventArgs instance to add to the pool</param>
        public void Push(SocketAsyncEventArgs item)
        {
            if (item == null) { throw new ArgumentNullException("Items added to a SocketAsyncEventArgsPool cannot be null"); }
            lock (m_pool)
            {
                m_pool.Push(item);
            }
        }

        /// <summary>
        /// Removes a SocketAsyncEventArgs instance from the pool
        /// and returns the object removed from the pool
        /// </summary>
        /// <returns>SocketAsyncEventArgs removed from the pool</returns>
        public SocketAsyncEventArgs Pop()
        {
            lock (m_pool)
            {
                return m_pool.Pop();
            }
        }

        /// <summary>
        /// The number of SocketAsyncEventArgs instances in the pool
        /// </summary>
        public Int32 Count
        {
            // Read without the lock, so the value may already be out of date when used.
            get { return m_pool.Count; }
        }
    }
}
