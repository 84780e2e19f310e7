/*
 * Holds one download job's settings: server login, source, local and backup directories, and
 * filters. The numeric fields act as codes read elsewhere. FileNamePatternList is the only
 * computed member; it turns the comma-separated pattern string into a list.
 */
using CLUtils.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PbmFileDownloader
{
    public class FtpDownloadSettings
    {
        public string Host { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FtpSourceDir { get; set; }
        public string LocalDestinationDir { get; set; }
        public string FtpBackUpDir { get; set; }
        public string CommaSeparatedFileExt { get; set; }
        public string JobName { get; set; }
        /// <summary>
        /// Holds a PbmInwardFileType value as an int and is cast back when the backup name is
        /// chosen.
        /// </summary>
        public int PbmInwardFileType { get; set; }
        /// <summary>
        /// Any value above zero turns on the local date folder in CommonFilePathResolver.
        /// </summary>
        public int ShouldCreateDateWiseDir { get; set; }
        public string CommaSeparatedFileNamePattern { get; set; }
        /// <summary>
        /// Builds a new lowercased list on every read and returns null when the pattern string is
        /// empty, which DownloadManger treats as no name filter.
        /// </summary>
        public List<string> FileNamePatternList
        {
            get
            {
                if (CommaSeparatedFileNamePattern.IsNullOrEmtpy() == false)
                {
                    var fileNamePattern = CommaSeparatedFileNamePattern.Split(new char[] { ',' });
                    return fileNamePattern.Select(fp => fp.ToLower()).ToList();
                }
                return null;
            }
        }

        /// <summary>
        /// Type name resolved with Type.GetType; when empty, CommonFilePathResolver is used.
        /// </summary>
        public string FilePathResolverClassName { get; set; }

        public bool ShouldCreateHourWiseDirectory { get; set; }
    }
}
