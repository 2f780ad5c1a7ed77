namespace Connect2.Util
{
    /// <summary>
    /// Reads a message from its JSON text, as <see cref="Convertor.FromJson{T}(string)"/> does.
    /// </summary>
    public static class JsonExtension
    {
        /// <summary>
        /// Null for null, empty or malformed JSON.
        /// </summary>
        public static T FromJson<T>(this string json) where T : class
        {
            return Convertor.FromJson<T>(json);
        }
    }
}
