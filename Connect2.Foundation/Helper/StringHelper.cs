using System.Text;

namespace Connect2.Foundation.Helper
{
    /// <summary>
    /// Hex text of byte arrays.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Lower-case hex of every byte, two digits each, with no separator.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            return ByteArrayToHexString(bytes, string.Empty);
        }

        /// <summary>
        /// Lower-case hex of every byte, two digits each, joined by the separator.
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes, string separator)
        {
            var builder = new StringBuilder(bytes.Length * (2 + (separator?.Length ?? 0)));
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(separator);
                }

                builder.Append(bytes[i].ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
