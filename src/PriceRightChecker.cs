/*
 * Sends price-subscription and forbidden-exchange permission requests to a rights server over the
 * base class's socket and hands each answer back to a waiting session object. A caller passes a
 * request id and a SessionStateObj. The session is stored in relationDict under that id, and the
 * request goes out as a JSON payload inside a binary BizMessageHeader. onMsgReady later removes
 * the entry that matches the reply's requestId, fills isRightOk and retRightMsg, and sets allDone.
 * While the server is disconnected, both request methods answer at once with a granted result, and
 * each time the connection comes up a login goes out with a fresh id.
 */
using AuthCommon;
using BizFirewall;
using CommonClassLib;
using Cowboy.Sockets;
using RequestMessages;
using System;
using System.Collections.Concurrent;
using System.Text;

namespace EvdeRex
{
    /// <summary>
    /// 此类会向行情管理机提交权限检查请求，并把
    /// 1. 用户行情订阅权限
    /// 2. 用户关闭交易所权限
    /// 这两个信息保存在权限相关类中
    /// </summary>
    public class PriceRightChecker : SocketInitor
    {
        string serverIP;
        int serverPort;

        /// <summary>
        /// Separate log file, RightCheck.log, that gets the header and payload of every binary
        /// reply and every exception caught in onMsgReady.
        /// </summary>
        ZDLogger dataLogger;

        /// <summary>
        /// The heartbeat message and its StringBuilder are built once and reused by every
        /// onTimeSendHeartbeat call, whereas sendBizMessage makes a new StringBuilder for each
        /// send.
        /// </summary>
        BizHeartbeatMessage heartbeatMessage;
        StringBuilder sbHeartbeat;

        /// <summary>
        /// Pending requests keyed by request id. An entry lives from requestRight or
        /// requestForbiddenExchgs until onMsgReady removes it on the matching reply. The concurrent
        /// dictionary lets adds and removes run on different threads without a lock.
        /// </summary>
        private ConcurrentDictionary<int, SessionStateObj> relationDict;
        /// <summary>
        /// True after connect code 1 and false after code 2. Both request methods read it to choose
        /// between a real request and the offline default.
        /// </summary>
        private bool isConnectedRightServer;

        /// <summary>
        /// 建立连接实现===
        /// </summary>
        /// <param name="errLogger">日志输出对象</param>
        public PriceRightChecker(ZDLogger errLogger, string serverIP, string serverPort)
            : base(errLogger, serverIP, serverPort, "10", "45")
        {
            this.serverIP = serverIP;
            // Convert.ToInt32 throws on a non-numeric port string, so a bad port fails the
            // constructor.
            this.serverPort = Convert.ToInt32(serverPort);
            //测试时使l用写进度大一些的版本--如果服务器受不了压力也可以使用写入优化版本
            dataLogger = new SynWriteLogger("RightCheck.log");
            dataLogger.setLogLevel(4);

            heartbeatMessage = new BizHeartbeatMessage()
            {
                anyString = ""
            };
            sbHeartbeat = new StringBuilder();
            relationDict = new ConcurrentDictionary<int, SessionStateObj>();
        }

        /// <summary>
        /// Code 1 installs a new NetInfoParserV2, sends the login and only then marks the server
        /// connected, so requests made before the login is written still take the offline default.
        /// Code 2 marks it disconnected, and any other code is only printed.
        /// </summary>
        public override void onConnectStateChange(int code, string state)
        {
            Console.WriteLine($"code={code},{state}");
            //连接成功需要的操作
            if (code == 1)
            {
                netDataState.networkParser = new NetInfoParserV2();

                doLogin(getRequestID());
                isConnectedRightServer = true;
            }
            else if (code == 2)
            {
                isConnectedRightServer = false;
            }
        }

        /// <summary>
        /// The login carries only the local IP of receiveSocket. Its id is never put in
        /// relationDict, so any reply to it is logged by onMsgReady and then dropped.
        /// </summary>
        public void doLogin(int requestId)
        {
            var loginMsg = new PrxRightCheckMsg();
            loginMsg.ClientIP = ((System.Net.IPEndPoint)receiveSocket.LocalEndPoint).Address.ToString();

            BizMessageHeader header = new BizMessageHeader();
            header.requestId = requestId.ToString();
            header.command = "login";

            var gb = System.Text.Encoding.UTF8.GetBytes(JsonHelper.SerializeObject(loginMsg, ""));
            header.setBinaryData(gb, 0, gb.Length);
            sendBizMessage(header);
        }

        public override void onTimeSendHeartbeat()
        {
            NetworkUtils.sendMessage(receiveSocket, heartbeatMessage, sbHeartbeat);
        }


        /// <summary>
        /// Replies with command "hb" are ignored. For a binary message, the UTF-8 payload is
        /// decoded and logged with the header, the requestId text is parsed and the matching
        /// session is removed. Each session is therefore completed at most once, and late or
        /// unknown replies are dropped.
        /// </summary>
        public override void onMsgReady(byte[] rawMsg)
        {
            try
            {
                BizMessageHeader bizMessageHeader = new BizMessageHeader();
                bizMessageHeader.fromJSONStr_header(rawMsg);
                if (bizMessageHeader.command == "hb")
                {
                    return;
                }
                if (bizMessageHeader.messageMode == MessageMode.Binary)
                {
                    var jsonGB = Encoding.UTF8.GetString(bizMessageHeader.byteArr, bizMessageHeader.binaryOffset, bizMessageHeader.binaryCount);
                    dataLogger.log(LogLevel.ERROR, bizMessageHeader.jsonStr);
                    dataLogger.log(LogLevel.ERROR, jsonGB);
                    var requestId = int.Parse(bizMessageHeader.requestId);

                    if (relationDict.TryRemove(requestId, out SessionStateObj sessionStateObj))
                    {
                        //获得返回判断权限的响应
                        var checkDto = JsonHelper.DeserializeJsonToObject<PrxRightCheckMsg>(jsonGB);
                        // RetCode "0" means granted and any other code means denied. In both cases
                        // ErrMsg is copied into retRightMsg, which is the only reply text passed
                        // on to the session.
                        if (checkDto.RetCode == "0")//检查成功
                        {
                            sessionStateObj.isRightOk = true;
                        }
                        else
                        {
                            sessionStateObj.isRightOk = false;
                        }

                        sessionStateObj.retRightMsg = checkDto.ErrMsg;
                        // allDone is set last, so a waiter woken by it sees isRightOk and
                        // retRightMsg already filled in.
                        sessionStateObj.allDone.Set();
                    }
                }
            }
            catch (Exception e)
            {
                // A failure such as a non-numeric requestId or a payload that won't deserialize is
                // logged and swallowed, and this call does not set allDone for the session
                // involved.
                dataLogger.log(LogLevel.ERROR, e.ToString());
            }
        }

        /// <summary>
        /// Stamps version "1.0" and encoding "UTF-8" on the header, wraps it in a BizBinaryMessage
        /// and writes it to receiveSocket. The login and both request kinds all go through here.
        /// </summary>
        public void sendBizMessage(BizMessageHeader header)
        {
            header.verion = "1.0";
            header.encode = "UTF-8";
            BizMessage bizMessage = new BizBinaryMessage();
            bizMessage.msgHeader = header;

            StringBuilder stringBuilder = new StringBuilder();
            NetworkUtils.sendMessage(receiveSocket, bizMessage, stringBuilder);

        }

        object idLock = new object();
        private int requestId;
        /// <summary>
        /// 获得请求的ID
        /// </summary>
        /// <returns></returns>
        public int getRequestID()
        {
            lock (idLock)
            {
                ++requestId;
                return requestId;
            }
        }
        /// <summary>
        /// While disconnected, the session is granted and signalled at once and nothing is stored.
        /// Otherwise the session is registered before the send, so a fast reply can find it. TryAdd
        /// keeps an existing entry, so an id that is already pending does not register the new
        /// session.
        /// </summary>
        public void requestRight(int requestId, PrxRightCheckMsg prxRightCheckMsg, SessionStateObj sessionStateObj)
        {
            if (!isConnectedRightServer)
            {
                //当前权限服务器未连接，默认权限检查成功
                sessionStateObj.isRightOk = true;
                sessionStateObj.allDone.Set();
                return;
            }
            relationDict.TryAdd(requestId, sessionStateObj);

            BizMessageHeader header = new BizMessageHeader();
            header.requestId = requestId.ToString();
            header.command = "reqPriceRight";

            var gbStr = JsonHelper.SerializeObject(prxRightCheckMsg, "");
            var gb = System.Text.Encoding.UTF8.GetBytes(gbStr);
            header.setBinaryData(gb, 0, gb.Length);
            sendBizMessage(header);
        }

        /// <summary>
        /// Same flow as requestRight but with command reqUserForbiddenExchgs. The server's answer
        /// reaches the session through onMsgReady as ErrMsg copied into retRightMsg.
        /// </summary>
        public void requestForbiddenExchgs(int requestId, PrxRightCheckMsg prxRightCheckMsg, SessionStateObj sessionStateObj)
        {
            if (!isConnectedRightServer)
            {
                //当前权限服务器未连接，默认权限检查成功
                sessionStateObj.isRightOk = true;
                // The offline default also fills retRightMsg with a fixed string in place of the
                // server's answer.
                sessionStateObj.retRightMsg = "stock|;future|;";
                sessionStateObj.allDone.Set();
                return;
            }
            relationDict.TryAdd(requestId, sessionStateObj);

            BizMessageHeader header = new BizMessageHeader();
            header.requestId = requestId.ToString();
            header.command = "reqUserForbiddenExchgs";

            var gbStr = JsonHelper.SerializeObject(prxRightCheckMsg, "");
            var gb = System.Text.Encoding.UTF8.GetBytes(gbStr);
            header.setBinaryData(gb, 0, gb.Length);
            sendBizMessage(header);
        }
    }
}
