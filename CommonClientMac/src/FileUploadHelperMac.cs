/*
 * Picks where an uploaded file is saved on macOS. The destination is always the user's Desktop,
 * whatever the connection role or clipboard flag. If a file with the same name already exists
 * there, a numbered suffix is added until a free name is found.
 */
using System;
using System.IO;
using Common.Client.Helpers;
using static Common.Client.Models.ConnectionInfo;

namespace Common.Client.Mac 
{
    public class FileUploadHelperMac : FileUploadHelper
    {
        public FileUploadHelperMac() : base()
        { }
        
        public override string GetFileUploadDestinationFilePath(ConnectionRole currentRole, string targetFileName, bool isForClipboard = false)
        {
            // Path.GetFileName keeps only the name part of targetFileName, so any directory part
            // it carries is dropped.
            string destFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileName(targetFileName));

            string destFilePathFinal = destFilePath;
            var destFilePathSuffix = 0;

            // For example, if report.pdf exists the name becomes "report (1).pdf", then "report
            // (2).pdf", counting up until no file has that name.
            while (File.Exists(destFilePathFinal))
            {
                ++destFilePathSuffix;

                destFilePathFinal = System.IO.Path.GetDirectoryName(destFilePath) + 
                        System.IO.Path.DirectorySeparatorChar + 
                        System.IO.Path.GetFileNameWithoutExtension(destFilePath) + 
                        " (" + destFilePathSuffix + ")" + 
                        System.IO.Path.GetExtension(destFilePath);
            }

            return destFilePathFinal;
        }
    }
}
