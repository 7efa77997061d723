/*
 * Shared constants: command names, the success code and the log levels that ZDLogger compares.
 */
namespace CommonClassLib
{
    public class CommandCode
    {
        public const string HEARTBIT = "HEARTBIT";
        public const string MARKET01 = "MARKET01";
        public const string LOGIN = "LOGIN";
        public const string GETTCONTRACT = "GETTCONTRACT";
        public const string GetSettlePrice = "GetSettlePrice";
        public const string SETTLEPRICE = "SETTLEPRICE";
        public const string TESTINFO = "TESTINFO";
    }

    public class ErrorCode
    {
        public const string SUCCESS = "0";
    }

    /// <summary>
    /// A logger keeps the messages whose level is at most its own level.
    /// </summary>
    public class LogLevel
    {
        /// <summary>
        /// Lower numbers are more severe: a logger at INFO keeps ERROR and INFO but drops WARNING.
        /// WARN is the same level as WARNING.
        /// </summary>
        public const int ERROR = 1;
        public const int INFO = 2;
        public const int WARNING = 3;
        public const int WARN = 3;
    }

    public enum LogType
    {
        ERROR = 1
    }
}
