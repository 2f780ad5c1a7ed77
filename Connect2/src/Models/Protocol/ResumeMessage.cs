/*
 * Resume message with no fields of its own; its parameterless constructor is the JSON constructor.
 */
using Newtonsoft.Json;
using Connect2.Models.Core;
using Connect2.Util;
using System.Linq.Expressions;

namespace Connect2.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class ResumeMessage: Message
    {
        [JsonConstructor]
        internal ResumeMessage():base(MessageType.Resume)
        {

        }
    }
}
