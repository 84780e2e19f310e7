/*
 * Sorts report files into folders taken from the file name: date, then session number, then
 * currency, each as its own level. The local and remote overrides share the parse, and a name that
 * does not match goes into a single modification-date folder. The session digit is used as the
 * folder name as it stands. Both overrides read item.Name, so they expect a listed item.
 */
using FluentFTP;
using System.IO;

namespace PbmFileDownloader
{
    public class EftReportFilePathResolver : CommonFilePathResolver
    {
        protected override string GetLocalDirectoryPath(FtpDownloadSettings settings, FtpListItem item)
        {
            // Null keeps the base from adding its own date folder, so the destination root comes
            // back unchanged.
            var localDirectory = base.GetLocalDirectoryPath(settings, null);
            var sessionInfo = GetSessionInfoFromReportFileName(item.Name);
            var localSubDir = "";
            if (sessionInfo.Count > 0)
            {
               // For "ab123_2_EUR_x.txt" this gives destination/123/2/EUR.
               localSubDir = Path.Combine(localDirectory, sessionInfo["date"], sessionInfo["sessionNo"], sessionInfo["currency"]);
            }
            else
            {
               localSubDir = Path.Combine(localDirectory, item.Modified.ToString("yyyyMMdd"));
            }
            return localSubDir;
        }

        protected override string GeRemoteDirectoryPath(FtpDownloadSettings settings, FtpListItem item)
        {
            // Null skips the base's date and hour folders; only FtpBackUpDir is used.
            var remoteDirectory = base.GeRemoteDirectoryPath(settings, null);
            var remoteSubDir = "";
            var sessionInfo = GetSessionInfoFromReportFileName(item.Name);
            if (sessionInfo.Count > 0)
            {
                remoteSubDir = string.Format("{0}/{1}/{2}/{3}", remoteDirectory, sessionInfo["date"], sessionInfo["sessionNo"], sessionInfo["currency"]);
            }
            else
            {
                remoteSubDir = remoteDirectory + "/" + item.Modified.ToString("yyyyMMdd");
            }
            return remoteSubDir;
        }

       
    }
}
