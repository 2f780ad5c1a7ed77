/*
 * Defines the shape of one record posted to a collector: a root object with device, user and app
 * sections plus an array of events. Every value is a string except each event's dictionary of
 * extra data. JsonSerializer turns any of these objects into JSON through Newtonsoft.Json, which
 * writes public fields under their names as written, so the field names here are the property
 * names on the wire.
 */
namespace Evritra.QualityStats.Services.Json
{
    using System.Collections.Generic;

    /// <summary>
    /// One posted record: the SDK version, the device, the user, the app and its events. Field
    /// names are the collectors' JSON names.
    /// </summary>
    public class JsonData
    {
        public string sdk_ver;
        public JsonDeviceInfo device_info;
        public JsonUserInfo user_info;
        public JsonAppData app_info;
        public JsonEventData[] events;
    }

    public class JsonDeviceInfo
    {
        public string d_os;
        public string d_osver;
        public string d_lang;
        public string d_geo;
        public string d_brand;
        public string d_subbrand;
        public string d_fam;
        public string d_mtm;
        public string d_id;
        public string d_time;
    }

    public class JsonUserInfo
    {
        public string u_uid;
        public string u_sid;
        public string u_lid;
    }

    public class JsonAppData
    {
        public string a_channel;
        public string a_key;
        public string a_name;
        public string a_ver;
    }

    public class JsonEventData
    {
        public string e_name;
        public string e_cat;
        public string e_subcat;
        /// <summary>
        /// Counts and times are strings too, so they appear in the JSON as quoted text, not as
        /// numbers.
        /// </summary>
        public string e_cnt;
        public string e_prty;
        public string e_time;
        public string e_endtime;
        /// <summary>
        /// Serialized as a nested JSON object of name/value pairs; a null dictionary is written as
        /// null.
        /// </summary>
        public Dictionary<string, string> e_data;
    }

    internal static class JsonSerializer
    {
        public static string Serialize(object data)
        {
            // Default settings: no indentation, and unset fields are written as null rather than
            // left out.
            return Newtonsoft.Json.JsonConvert.SerializeObject(data);
        }
    }
}
