/*
 * Turns objects into JSON and back with Newtonsoft.Json. Writing omits null members and writes
 * Version values as strings. Reading adds the ItemInfoBaseConverter, and any failure is logged as
 * a warning and returned as null, so callers check for null instead of catching.
 */
using Connect2.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System;

namespace Connect2.Util
{
    public class Convertor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static string ToJson(object message)
        {
            return JsonConvert.SerializeObject(message,
                        new JsonSerializerSettings()
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            Converters = { new VersionConverter() }
                        });
        }

        /// <summary>
        /// A null or malformed input ends in the catch block, which returns null.
        /// </summary>
        public static T FromJson<T>(string json) where T : class
        {
            T t = null;
            try
            {
                t = JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings()
                {
                    Converters = { new VersionConverter(), new ItemInfoBaseConverter() }
                });
            }
            catch (Exception ex)
            {

                Logger.Warn(ex, "FromJson: Caught unexpected exception.");
            }

            return t;
        }
    }
}
