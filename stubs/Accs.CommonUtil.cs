// Stand-in for the maker's Accs.CommonUtil library, which no registry serves: only the FTP
// helpers that PbmFileDownloader calls, handing the work to FluentFTP.
using System;
using FluentFTP;

namespace Accs.CommonUtil
{
    public static class FtpUtil
    {
        public static void DownloadFile(FtpClient client, string localFile, string remoteFile)
        {
            if (client.DownloadFile(localFile, remoteFile, FtpLocalExists.Overwrite) != FtpStatus.Success)
            {
                throw new InvalidOperationException(String.Format("Could not download '{0}' to '{1}'.", remoteFile, localFile));
            }
        }

        /// <summary>
        /// Moves the remote file, replacing a file already at the target.
        /// </summary>
        public static void ForceRename(FtpClient client, string from, string to)
        {
            if (!client.MoveFile(from, to, FtpRemoteExists.Overwrite))
            {
                throw new InvalidOperationException(String.Format("Could not move '{0}' to '{1}'.", from, to));
            }
        }
    }
}
