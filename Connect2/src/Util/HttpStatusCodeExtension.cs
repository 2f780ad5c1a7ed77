/*
 * Sorts HTTP status codes into their classes by the first digit of the code's decimal form. For
 * example 204 becomes "204", which starts with "2", so it counts as successful. Any value whose
 * digits begin that way matches, whatever its size.
 */
using System;
using System.Net;

namespace Connect2.Util
{
    public static class HttpStatusCodeExtension
    {
        public static bool IsInformational(this HttpStatusCode statusCode)
        {
            return ((int)statusCode).ToString().StartsWith("1");
        }

        public static bool IsSuccessful(this HttpStatusCode statusCode)
        {
            return ((int)statusCode).ToString().StartsWith("2");
        }

        public static bool IsRedirection(this HttpStatusCode statusCode)
        {
            return ((int)statusCode).ToString().StartsWith("3");
        }

        public static bool IsClientError(this HttpStatusCode statusCode)
        {
            return ((int)statusCode).ToString().StartsWith("4");
        }

        public static bool IsServerError(this HttpStatusCode statusCode)
        {
            return ((int)statusCode).ToString().StartsWith("5");
        }
    }
}
