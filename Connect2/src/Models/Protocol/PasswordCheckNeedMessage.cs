/*
 * JSON message saying a password check is required, sending the user's name as "name". Both
 * constructors fix MsgType to PasswordCheckRequire because it is not carried in the JSON.
 */
using Newtonsoft.Json;

namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Message for Password check
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckNeedMessage : Message
    {
        [JsonConstructor]
        protected PasswordCheckNeedMessage()
            : base(MessageType.PasswordCheckRequire)
        {
        }

        public PasswordCheckNeedMessage(string userName)
            : base(MessageType.PasswordCheckRequire)
        {
            Name = userName;
        }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
