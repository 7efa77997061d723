namespace EvdeRex
{
    class MarketConstants
    {
        /// <summary>
        /// Separates fields within a message body; a single non-printing byte, so text fields need
        /// no escaping.
        /// </summary>
        public const byte FIELD_DELIMITER = 0x01;
        /// <summary>
        /// Message data starts four bytes in; the feed reads the contract name from this offset.
        /// </summary>
        public const int MSG_DATA_OFFSET = 4;
        public const int COMMAND_LEN = 1;

        /// <summary>
        /// Types of market feeds 
        /// </summary>
        public const byte CONNECT = 0x01; // login   
        public const byte DISCONNECT = 0x02; // logout 
        public const byte GET_ALL_CONTRACTS = 0x03; // contracts 
        public const byte SUBSCRIBE = 0x04; // to start receving updates for that ticker.     
        public const byte UNSUBSCRIBE = 0x05; // stop receiving updates      
    }
}
