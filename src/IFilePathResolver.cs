/*
 * Declares the two path lookups for a listed FTP item: the local file path and the remote backup
 * path.
 */
using FluentFTP;

namespace PbmFileDownloader
{
    interface IFilePathResolver
    {
        string GetLocalFileFullPath(FtpDownloadSettings settings, FtpListItem item);

        string GetRemoteBackupFileFullPath(FtpDownloadSettings settings, FtpClient client, FtpListItem item);
    }
}
