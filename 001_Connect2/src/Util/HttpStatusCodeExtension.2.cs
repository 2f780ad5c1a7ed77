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

    public static class ProcessExtension
    {
        public static bool StartAsAdministrator(this System.Diagnostics.Process process, string fileName, string argument = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name cannot be null or empty.");
            }

            if (!System.IO.File.Exists(fileName))
            {
                throw new System.IO.FileNotFoundException();
            }

            process.StartInfo.Verb = "runas";
            process.StartInfo.FileName = fileName;
            if (argument != null)
            {
                process.StartInfo.Arguments = argument;
            }

            try
            {
                return process.Start();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
