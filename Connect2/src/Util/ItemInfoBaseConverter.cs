using System;
using System.IO;
using Connect2.Models.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Connect2.Util
{
    /// <summary>
    /// Reads the abstract ItemInfoBase of a file list by its "type": 1 a FileItem, 2 a
    /// DirectoryItem, 3 a SyncItem (named after the last segment of its path). Only reads.
    /// </summary>
    public class ItemInfoBaseConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ItemInfoBase);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            ItemInfoBase item;
            switch ((ItemInfoType?)json.Value<int?>("type"))
            {
                case ItemInfoType.File:
                    item = new FileItem();
                    break;
                case ItemInfoType.Directory:
                    item = new DirectoryItem();
                    break;
                case ItemInfoType.AutoSync:
                    var fullName = json.Value<string>("fullName");
                    item = new SyncItem(fullName, Path.GetFileName(fullName));
                    break;
                default:
                    throw new JsonSerializationException("Unknown item type: " + json["type"]);
            }

            serializer.Populate(json.CreateReader(), item);
            return item;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
