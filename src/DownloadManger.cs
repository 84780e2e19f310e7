/*
 * Runs one background polling loop for a single job's settings. Each cycle connects, lists the
 * source directory and keeps items older than FileAgeInMinutes, oldest first. It works through
 * them in batches and filters by extension and name pattern. Each file gets its local and backup
 * paths from the configured resolver, is downloaded, and is then renamed into the backup path.
 * Start launches the loop and Stop cancels it; failures are logged and the loop carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentFTP;
using System.IO;
using CLUtils.Extensions;
using System.Net;
using Accs.CommonUtil;
using System.Threading;
using log4net;
using System.Reflection;
using System.Configuration;

namespace PbmFileDownloader
{
    public class DownloadManger
    {
        private readonly FtpDownloadSettings _settings;
        private readonly Task _downloaderTask;
        private static ILog _pbmFileDownloaerdLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _cancellationToken;
        private readonly List<string> _extFilters;
        /// <summary>
        /// The initializer is only a default; the constructor overwrites it from the BatchSize app
        /// setting.
        /// </summary>
        private readonly int _fileDownloaderBatchSize = 20;
        private readonly CommonFilePathResolver _filePathResolver;
        private readonly int _downloadFileModifeAgoInMinutes;

        public DownloadManger(FtpDownloadSettings settings)
        {
            _settings = settings;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            // Created but not started; Start runs it, and the token only prevents a start that
            // comes after cancellation.
            _downloaderTask = new Task(BeginDownlaoding, _cancellationToken);
            var extfilters = settings.CommaSeparatedFileExt.Split(new char[] { ',' });
            // Entries are lowercased but not trimmed, and they are compared with Path.GetExtension
            // output, which includes the dot, so ".csv" matches and "csv" or " .csv" never does.
            _extFilters = extfilters.Select(s => s.ToLower()).ToList();
            // A missing key falls back to 1 minute; a non-numeric value makes Convert throw from
            // the constructor.
            _downloadFileModifeAgoInMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["FileAgeInMinutes"] ?? "1");
            _fileDownloaderBatchSize = Convert.ToInt32(ConfigurationManager.AppSettings["BatchSize"] ?? "20");
            if (_settings.FilePathResolverClassName.IsNullOrEmtpy())
            {
                _filePathResolver = new CommonFilePathResolver();
            }
            else
            {
                // Type.GetType must resolve the name (assembly-qualified if outside this
                // assembly), and the type needs a parameterless constructor and
                // CommonFilePathResolver as a base, or construction throws.
                _filePathResolver = (CommonFilePathResolver) Activator.CreateInstance(Type.GetType(_settings.FilePathResolverClassName));
            }
        }

        /// <summary>
        /// Each cycle uses a fresh client disposed at the end of the try, so a connection error
        /// only ends that cycle.
        /// </summary>
        private void  BeginDownlaoding()
        {
            do
            {
                try
                {
                    using var client = new FtpClient()
                    {
                        Host = _settings.Host,
                        Credentials = new NetworkCredential(_settings.UserName, _settings.Password)
                    };
                    client.Connect();
                    var items = client.GetListing(_settings.FtpSourceDir);
                    // With FileAgeInMinutes 1 and now 10:05, only items modified at or before
                    // 10:04 are taken, which leaves files that may still be uploading alone.
                    var files = items.Where(ftpFile => ftpFile.Modified <= DateTime.Now.AddMinutes(-_downloadFileModifeAgoInMinutes))
                                            .OrderBy(ftpFile=> ftpFile.Modified);
                    foreach (var ftplistItems in files.Chunks(_fileDownloaderBatchSize))
                   {
                        // Each batch is scanned once per extension, so files are handled grouped
                        // by extension in the filter order.
                        foreach (var filter in _extFilters)
                        {
                            var fileWithFilter = ftplistItems.Where(item =>
                            {
                                var ext = Path.GetExtension(item.Name);
                                // A null pattern list accepts every name; otherwise the lowercased
                                // name must contain at least one pattern. Only plain files pass,
                                // not directories or links.
                                if (ext != null &&(_settings.FileNamePatternList == null || _settings.FileNamePatternList.Any(fpl=> item.Name.ToLower().Contains(fpl))))
                                {
                                    return item.Type == FtpFileSystemObjectType.File && ext.ToLower() == filter;
                                    
                                }
                                return false;
                            }).ToList();

                            foreach (var file in fileWithFilter)
                            {
                                try
                                {
                                    LogRequest("Downloading File => {0}", file.Name);
                                    // Both paths are resolved before the download, which creates
                                    // the local folder and the remote backup folder first.
                                    var localFile = _filePathResolver.GetLocalFileFullPath(_settings, file);
                                    var backupFile = _filePathResolver.GetRemoteBackupFileFullPath(_settings, client, file);
                                    FtpUtil.DownloadFile(client, localFile, file.FullName);
                                    LogRequest("File Successfully Downloaded => {0}", file.Name);
                                    LogRequest("Moving file  to {0}", backupFile);
                                    // The move runs only after the download succeeds; an exception
                                    // skips this file only, and the next cycle tries it again.
                                    FtpUtil.ForceRename(client, file.FullName, backupFile);
                                    LogRequest("Moved file to Backup Path => {0} ", backupFile);
                                }
                                catch (Exception e)
                                {
                                    // Per-file catch: one failed file is logged and the rest of
                                    // the batch continues.
                                    LogRequest("Error Occured while downloading file from Pbm. Stack Trace =>{0}", e.ExtendedMessage());
                                }
                            }
                        }
                        client.Disconnect();
                    }
                }
                catch (Exception e)
                {
                    // Catches connection and listing failures so the loop keeps running.
                    LogRequest("Error Occured while downloading file from Pbm. Stack Trace =>{0}", e.ExtendedMessage());
                }
                // Cancellation is checked only after this pause, so a requested stop waits for the
                // current cycle and up to 2 seconds more.
                Thread.Sleep(2000);
            } while (_cancellationToken.IsCancellationRequested == false);
        }

        private string GetBackupFileName(string name)
        {
            if (_settings.PbmInwardFileType == (int)PbmInwardFileType.BoradCast)
            {
                return String.Format("{0}{1:yyyyMMddHHmmss}{2}", Path.GetFileNameWithoutExtension(name), DateTime.Now, Path.GetExtension(name)); ;
            }
            else
            {
                return name;
            }
        }

        public void Start()
        {
            _downloaderTask.Start();
            LogRequest("Dowloader started.");
        }


        /// <summary>
        /// Waits at most 5 seconds and returns even if the loop is still finishing its cycle.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
            _downloaderTask.Wait(TimeSpan.FromMilliseconds(5000));
            Console.WriteLine("Downloader Stopped");
            LogRequest("Downloader stopped.");
        }

        public void LogRequest(string formattedMessage, params object[] args)
        {
            // The job name is prefixed so that logs from several managers can be told apart.
            _pbmFileDownloaerdLog.DebugFormat("[" + _settings.JobName + "]" + formattedMessage, args);
        }
    }
}
