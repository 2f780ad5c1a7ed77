using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckErrorMessage : Message
    {
        /// <summary>
        /// Protected, for Json.NET only; senders use the constructor that takes the user name.
        /// </summary>
        [JsonConstructor]
        protected PasswordCheckErrorMessage() : base(MessageType.PasswordCheckError) { }


        public PasswordCheckErrorMessage(string userName) : base(MessageType.PasswordCheckError)
        {
            Name = userName;
        }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
