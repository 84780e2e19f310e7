/*
 * Places report files in folders built from the file name, so date, session and currency each get
 * their own folder level. The local and remote directory overrides share one rule: a matching name
 * gives date/Hv-or-Rv/currency, where session "1" maps to "Hv" and any other digit to "Rv". A name
 * that does not match falls back to a single folder named after the item's modification date. Both
 * overrides read item.Name, so they expect a listed item.
 */
using FluentFTP;
using System.IO;

namespace PbmFileDownloader
{
    public class BachReportFilePathResolver : CommonFilePathResolver
    {
        protected override string GetLocalDirectoryPath(FtpDownloadSettings settings, FtpListItem item)
        {
            // Passing null makes the base return LocalDestinationDir alone, so the date-wise
            // option is not applied here.
            var localDirectory = base.GetLocalDirectoryPath(settings, null);
            var sessionInfo = GetSessionInfoFromReportFileName(item.Name);
            var localSubDir = "";
            if (sessionInfo.Count > 0)
            {
                // For "ab123_2_EUR_x.txt" the session "2" is not "1", so this gives
                // destination/123/Rv/EUR.
                localSubDir = Path.Combine(localDirectory, sessionInfo["date"], sessionInfo["sessionNo"] == "1" ? "Hv" : "Rv", sessionInfo["currency"]);
            }
            else
            {
                localSubDir = Path.Combine(localDirectory, item.Modified.ToString("yyyyMMdd"));
            }
            return localSubDir;
        }

        protected override string GeRemoteDirectoryPath(FtpDownloadSettings settings, FtpListItem item)
        {
            // Null again skips the base's date and hour folders and yields FtpBackUpDir only.
            var remoteDirectory = base.GeRemoteDirectoryPath(settings, null);
            var remoteSubDir = "";
            var sessionInfo = GetSessionInfoFromReportFileName(item.Name);
            if (sessionInfo.Count > 0)
            {
                // FTP paths are joined with "/" rather than Path.Combine, so the local OS
                // separator never leaks into the remote path.
                remoteSubDir = string.Format("{0}/{1}/{2}/{3}", remoteDirectory, sessionInfo["date"], sessionInfo["sessionNo"] == "1" ? "Hv" : "Rv", sessionInfo["currency"]);
            }
            else
            {
                remoteSubDir = remoteDirectory + "/" + item.Modified.ToString("yyyyMMdd");
            }
            return remoteSubDir;
        }
    }
}
