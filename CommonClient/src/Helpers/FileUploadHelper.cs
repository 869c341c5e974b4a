using System;
using Common.Client.Models;

namespace Common.Client.Helpers
{
    public abstract class FileUploadHelper
    {
        private static readonly string[] units = { "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// Returns the path where a received file is written
        /// </summary>
        /// <param name="currentRole">Role of this side of the connection</param>
        /// <param name="targetFileName">Name of the received file</param>
        /// <param name="isForClipboard">True if the file is received for the clipboard</param>
        public abstract string GetFileUploadDestinationFilePath(ConnectionInfo.ConnectionRole currentRole, string targetFileName, bool isForClipboard = false);

        /// <summary>
        /// Formats a size in bytes with its unit (e.g. "532 bytes", "1.45 KB", "12.3 MB")
        /// </summary>
        public string StrFormatByteSize(long size)
        {
            if (Math.Abs((double)size) < 1024)
            {
                return size + " bytes";
            }

            var value = size / 1024.0;
            var unitIndex = 0;
            while (Math.Abs(value) >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            var format = Math.Abs(value) < 10 ? "0.00" : Math.Abs(value) < 100 ? "0.0" : "0";

            return value.ToString(format) + " " + units[unitIndex];
        }
    }
}
