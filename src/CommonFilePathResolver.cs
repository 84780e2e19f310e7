/*
 * Builds local download paths and remote backup paths for listed FTP items, creating the target
 * directories on the way. The two public methods each call a virtual directory method that
 * subclasses override, then append the item name. The local side checks every result against
 * LocalDestinationDir. The remote side names the backup file by file type. A shared parser pulls
 * date, session and currency out of report file names for subclasses.
 */
using System;
using System.Collections.Generic;
using FluentFTP;
using System.IO;
using CLUtils.Extensions;
using Accs.CommonUtil;
using log4net;
using System.Text.RegularExpressions;

namespace PbmFileDownloader
{
    public class CommonFilePathResolver
    {
        private const string ReprotFileNameRegularExpression = @"^[a-z,A-z]+(?<date>\d+)_(?<session>\d{1})_(?<currecny>\D+)_.+";
        
        /// <summary>
        /// Returns the directory itself when item is null, otherwise the file path inside it; the
        /// directory is created before that decision.
        /// </summary>
        public string GetLocalFileFullPath(FtpDownloadSettings settings, FtpListItem item)
        {
            var localDirectory = GetLocalDirectoryPath(settings, item);
            EnsureWithinDirectory(settings.LocalDestinationDir, localDirectory);
            if (!Directory.Exists(localDirectory))
            {
                Directory.CreateDirectory(localDirectory);
            }
            if(item == null)
            {
                return localDirectory;
            }
            else
            {
                var localFile = Path.Combine(localDirectory, item.Name);
                // Checked a second time because item.Name comes from the server and could hold
                // ".." segments that leave the checked directory.
                EnsureWithinDirectory(settings.LocalDestinationDir, localFile);
                return localFile;
            }
        }

        /// <summary>
        /// Both paths are made absolute and given one trailing separator before the prefix test, so
        /// base "/srv/in" rejects "/srv/in2/x" ("/srv/in/" is not a prefix of "/srv/in2/x/"). An
        /// empty argument stands for the current directory, case is ignored, and a failure throws
        /// InvalidOperationException.
        /// </summary>
        private static void EnsureWithinDirectory(string baseDirectory, string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(String.Format("Local path '{0}' is outside the destination directory '{1}'.", path, baseDirectory));
            }
        }

        /// <summary>
        /// Adds a yyyyMMdd folder from the item's modification time only when
        /// ShouldCreateDateWiseDir is above zero and an item is given.
        /// </summary>
        protected virtual string GetLocalDirectoryPath(FtpDownloadSettings settings, FtpListItem item)
        {
            var localDestination = settings.LocalDestinationDir;
            if (settings.ShouldCreateDateWiseDir > 0 && item != null)
            {
                localDestination = Path.Combine(localDestination, item.Modified.ToString("yyyyMMdd"));
            }
            return localDestination;
        }

        /// <summary>
        /// With an item this gives FtpBackUpDir/yyyyMMdd, plus an hour folder when enabled; the
        /// hour is unpadded, so 7 becomes "7", not "07".
        /// </summary>
        protected virtual string GeRemoteDirectoryPath(FtpDownloadSettings settings, FtpListItem item)
        {
            var remoteDirectory = settings.FtpBackUpDir;
            if (item != null)
            {
                remoteDirectory = remoteDirectory + "/" + item.Modified.ToString("yyyyMMdd");
                if (settings.ShouldCreateHourWiseDirectory)
                {
                    remoteDirectory = remoteDirectory + "/" + item.Modified.Hour;
                }
            }
            return remoteDirectory;
        }

        public string GetRemoteBackupFileFullPath(FtpDownloadSettings settings, FtpClient client, FtpListItem item)
        {
            var remoteDirectory = GeRemoteDirectoryPath(settings, item);
            // The directory path is passed to client.FileExists, and CreateDirectory runs only
            // when that call returns false.
            if (!client.FileExists(remoteDirectory))
            {
                client.CreateDirectory(remoteDirectory);
            }
            if(item == null)
            {
                return remoteDirectory;
            }
            else {
                // The setting stores the file type as an int, so it is cast to the enum here.
                var backupFileName = GetBackupFileName((PbmInwardFileType)settings.PbmInwardFileType, item.Name);
                return remoteDirectory + "/" + backupFileName;
            }
        }

        /// <summary>
        /// For BoradCast the current local time in 14 digits goes before the extension ("feed.txt"
        /// becomes "feed" + yyyyMMddHHmmss + ".txt"), so repeated files of one name get distinct
        /// backup names. Every other type keeps the name.
        /// </summary>
        protected virtual string GetBackupFileName(PbmInwardFileType fileType, string originalFileName)
        {
            if (fileType == PbmInwardFileType.BoradCast)
            {
                return String.Format("{0}{1:yyyyMMddHHmmss}{2}", Path.GetFileNameWithoutExtension(originalFileName), DateTime.Now, Path.GetExtension(originalFileName)); ;
            }
            else
            {
                return originalFileName;
            }
        }

        protected Dictionary<string, string> GetSessionInfoFromReportFileName(string fileName)
        {
            var info = new Dictionary<string, string>();
            // Pattern: letters, then digits (date), "_", one digit (session), "_", the shortest
            // run of non-digits (currency), "_", then anything. A comma is also accepted in the
            // leading letters.
            var regex = new Regex(@"^[a-z,A-Z]+(?<date>\d+)_(?<session>\d{1})_(?<currency>\D+?)_.+", RegexOptions.Singleline);
            var match = regex.Match(fileName);
            if (match.Success)
            {
                info.Add("date", match.Groups["date"].Value);
                info.Add("currency", match.Groups["currency"].Value);
                info.Add("sessionNo", match.Groups["session"].Value);
            }
            // Empty on no match; subclasses test Count to choose their date-folder fallback.
            return info;
        }
    }
}
