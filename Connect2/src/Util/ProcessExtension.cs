using System;
using System.Diagnostics;
using System.IO;

namespace Connect2.Util
{
    public static class ProcessExtension
    {
        /// <summary>
        /// Start a process as an administrator with argument.
        /// <param name="process">Extension must combined with process</param>
        /// <param name="fileName">File name (with path) to be executed</param>
        /// <param name="argument">Argument to be used when execute file</param>
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when the argument is null or empty</exception>
        /// <exception cref="System.IO.FileNotFoundException">Thrown when the file does not exist</exception>
        /// <returns>return true if process started. otherwise false.</returns>
        public static bool StartAsAdministrator(this Process process, string fileName, string argument = null)
        {
            //Validate the fileName parameter
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name cannot be null or empty.");
            }

            //Check if the file exists
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException();
            }

            //Set the process to start as an administrator
            process.StartInfo.Verb = "runas";
            process.StartInfo.FileName = fileName;

            // A null argument keeps any Arguments already on the StartInfo; an empty string clears
            // them.
            if (argument != null)
            {
                process.StartInfo.Arguments = argument;
            }

            //Start the process
            try
            {
                // A declined elevation prompt throws, and it is reported as false like any other
                // start failure. Start also returns false when no new process was started.
                return process.Start();
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}
