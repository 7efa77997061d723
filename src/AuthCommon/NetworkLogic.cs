using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonClassLib;

namespace AuthCommon
{
    public class NetworkLogic
    {
        /// <summary>
        /// Sends all count bytes, also on a non-blocking socket.
        /// </summary>
        public static void syncSend(Socket socket, byte[] data, int offset, int count)
        {
            lock (socket)
            {
                while (count > 0)
                {
                    try
                    {
                        int sent = socket.Send(data, offset, count, SocketFlags.None);
                        offset += sent;
                        count -= sent;
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock)
                    {
                        Thread.Sleep(1);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the text framed; its body is base64 of the AES ciphertext once the session has
        /// an AES key, else the plain text.
        /// </summary>
        public static void sendDataByEncrtyped(RecvStateObject orso, string text)
        {
            AESUtil aes = orso.safeGurad.aesUtil;
            if (aes != null)
            {
                text = Convert.ToBase64String(aes.encrypt(Encoding.UTF8.GetBytes(text)));
            }
            byte[] bytes = CommonFunction.ObjectStringToBytes2(text);
            syncSend(orso.workSocket, bytes, 0, bytes.Length);
        }
    }
}
