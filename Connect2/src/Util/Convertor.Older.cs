/*
 * JSON helpers over Newtonsoft.Json. ToJson omits null properties. FromJson logs any
 * deserialization error, including null or malformed input, and returns null, so callers must
 * handle null. Both use a VersionConverter so that System.Version values round-trip as strings.
 */
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Connect2.Util
{
    public class Convertor
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static string ToJson(object message)
        {
            return JsonConvert.SerializeObject(message, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new VersionConverter() }
            });
        }

        public static T FromJson<T>(string json) where T : class
        {
            T result = null;
            try
            {
                result = JsonConvert.DeserializeObject<T>(json, new VersionConverter());
            }
            catch (Exception e)
            {
                Logger.Warn(e, "FromJson: Caught unexpected exception.");
            }
            return result;
        }
    }
}
