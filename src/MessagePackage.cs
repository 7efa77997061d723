/*
 * Builds the heartbeat reply as ASCII bytes framed as "{(len=N)payload}", where N is the payload
 * length in decimal. MarketWaiter sends these bytes unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvdeRex
{
    public  class MessagePackage
    {
        public static byte[] GetHeartBeatResponse()
        {
            var delayInfo = new CommonClassLib.NetInfo();
            delayInfo.code = CommonClassLib.CommandCode.HEARTBIT;
            var bytes = ASCIIEncoding.ASCII.GetBytes(delayInfo.MyToString());
            // The 8 fixed bytes are "{(len=", ')' and '}'; a 12-byte payload gives 8 + 2 + 12 = 22
            // bytes.
            var package = new byte[8 + bytes.Length.ToString().Length + bytes.Length];
            ASCIIEncoding.ASCII.GetBytes("{(len=").CopyTo(package, 0);
            ASCIIEncoding.ASCII.GetBytes(bytes.Length.ToString()).CopyTo(package, 6);
            package[6 + bytes.Length.ToString().Length] = (byte)')';
            bytes.CopyTo(package, 6 + bytes.Length.ToString().Length + 1);
            package[package.Length - 1] = (byte)'}';
            return package;
        }
    }
}
