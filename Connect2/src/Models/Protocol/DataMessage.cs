namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Required data for client to get one chunk of a certain file from the remote end-point 
    /// </summary>
    public abstract class DataMessage : Message
    {
        protected DataMessage(MessageType msgType)
            : base(msgType)
        {
        }
        
        /// <summary>
        /// Subclasses return raw bytes that DataPacket writes straight after the header, with no
        /// JSON involved.
        /// </summary>
        public abstract byte[] ToBytes();
    }
}
