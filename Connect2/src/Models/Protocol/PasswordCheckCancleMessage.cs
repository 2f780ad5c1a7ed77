using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckCancleMessage : Message
    {
        /// <summary>
        /// Protected parameterless constructor for Json.NET; Name is then filled from "name".
        /// </summary>
        [JsonConstructor]
        protected PasswordCheckCancleMessage():base(MessageType.PasswordCheckCancel) { }

        /// <summary>
        /// PasswordCheck passes its target user name here.
        /// </summary>
        public PasswordCheckCancleMessage(string userName) : base(MessageType.PasswordCheckCancel)
        {
           Name = userName;
        }

        /// <summary>
        /// user name
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

    }
}
