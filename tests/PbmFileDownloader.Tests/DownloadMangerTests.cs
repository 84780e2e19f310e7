/*
 * Runs DownloadManger against the shared local FTP server and checks the results. Each test
 * creates a job in its own server folder through the fixture, then runs the manager until a polled
 * condition holds or 30 seconds pass. It then checks the source and backup folders on the server
 * and the local destination. Fixture files carry its old write time, so their expected date and
 * hour folders come from that time; tests set a file's time to now to keep it out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using FluentFTP;
using Xunit;

namespace PbmFileDownloader.Tests
{
    /// <summary>
    /// Joining the ftp collection shares the one server fixture and keeps these tests from running
    /// in parallel with ProgramTests.
    /// </summary>
    [Collection("ftp")]
    public class DownloadMangerTests
    {
        private readonly FtpServerFixture _ftp;

        public DownloadMangerTests(FtpServerFixture ftp)
        {
            _ftp = ftp;
        }

        /// <summary>
        /// Stop runs whether or not the condition came true, so a timeout shows up only as failing
        /// asserts afterward.
        /// </summary>
        private static void Run(FtpDownloadSettings settings, Func<bool> done)
        {
            var downloadManger = new DownloadManger(settings);
            downloadManger.Start();
            FtpServerFixture.WaitFor(done);
            downloadManger.Stop();
        }

        /// <summary>
        /// Ordinal order puts upper-case names first, which is why CLR_B.TXT comes before clr_a.txt
        /// in the expected arrays.
        /// </summary>
        private string[] FilesIn(string job, string folder)
        {
            return Directory.GetFiles(Path.Combine(_ftp.Root, job, folder)).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void CommonLayoutDownloadsOldMatchingFilesAndMovesThemToHourFolder()
        {
            var settings = _ftp.CreateJob("common", "clr_a.txt", "CLR_B.TXT", "clr_c.csv", "other.txt", "clr_new.txt");
            File.SetLastWriteTime(Path.Combine(_ftp.Root, "common", "in", "clr_new.txt"), DateTime.Now);
            settings.ShouldCreateDateWiseDir = 1;
            settings.ShouldCreateHourWiseDirectory = true;
            settings.CommaSeparatedFileNamePattern = "clr";
            // Three files must stay: clr_c.csv fails the .txt extension, other.txt lacks the clr
            // pattern and clr_new.txt is too recent, while CLR_B.TXT is expected to match despite
            // its case.
            Run(settings, () => FilesIn("common", "in").Length == 3);
            // The hour folder 14 comes from the fixture's old write time, nested under that time's
            // date folder.
            Assert.Equal(new[] { "CLR_B.TXT", "clr_a.txt" }, FilesIn("common", "bak/20240105/14"));
            Assert.Equal("clr_a.txt", File.ReadAllText(Path.Combine(settings.LocalDestinationDir, "20240105", "clr_a.txt")));
            Assert.True(File.Exists(Path.Combine(settings.LocalDestinationDir, "20240105", "CLR_B.TXT")));
            Assert.Equal(new[] { "clr_c.csv", "clr_new.txt", "other.txt" }, FilesIn("common", "in"));
        }

        [Fact]
        public void BroadcastBackupNameGetsTimeStamp()
        {
            var settings = _ftp.CreateJob("broadcast", "bc.txt");
            settings.PbmInwardFileType = (int)PbmInwardFileType.BoradCast;
            // One second earlier allows for the timestamp being cut to whole seconds.
            var before = DateTime.Now.AddSeconds(-1);
            Run(settings, () => FilesIn("broadcast", "in").Length == 0);
            var backupName = Assert.Single(FilesIn("broadcast", "bak/20240105"));
            Assert.Matches(@"^bc\d{14}\.txt$", backupName);
            // Characters 2 to 15 of the backup name are the timestamp after the bc prefix.
            Assert.InRange(DateTime.ParseExact(backupName.Substring(2, 14), "yyyyMMddHHmmss", null), before, DateTime.Now);
            // The local copy keeps its plain name and sits at the destination root, since this job
            // asks for no date folders.
            Assert.True(File.Exists(Path.Combine(settings.LocalDestinationDir, "bc.txt")));
        }

        [Fact]
        public void AFileThatKeepsFailingDoesNotHoldBackNewerOnes()
        {
            var settings = _ftp.CreateJob("failing", "old.txt", "new.txt");
            // An hour ago is newer than old.txt's time, yet the test still expects new.txt to be
            // downloaded.
            File.SetLastWriteTime(Path.Combine(_ftp.Root, "failing", "in", "new.txt"), DateTime.Now.AddHours(-1));
            // A directory named old.txt in the destination makes that file's download fail on
            // every cycle.
            Directory.CreateDirectory(Path.Combine(settings.LocalDestinationDir, "old.txt"));
            Run(settings, () => FilesIn("failing", "in").Length == 1);
            Assert.Equal(new[] { "old.txt" }, FilesIn("failing", "in"));
            Assert.Equal("new.txt", File.ReadAllText(Path.Combine(settings.LocalDestinationDir, "new.txt")));
        }

        [Fact]
        public void ACycleWithNothingToDoClosesItsConnection()
        {
            var downloadManger = new DownloadManger(_ftp.CreateJob("idle"));
            downloadManger.Start();
            // No condition marks an idle cycle, so a fixed sleep gives the manager time to run
            // over the empty source folder.
            Thread.Sleep(3000);
            downloadManger.Stop();
            // Every established TCP connection on the machine to port 21 is checked, so any client
            // the job left open fails the test.
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), connection => connection.RemoteEndPoint.Port == 21 && connection.State == TcpState.Established);
        }

        [Theory]
        [InlineData("EFT", "PbmFileDownloader.EftReportFilePathResolver, PbmFileDownloader", "1", "2")]
        [InlineData("BACH", "PbmFileDownloader.BachReportFilePathResolver, PbmFileDownloader", "Hv", "Rv")]
        public void ReportLayoutFoldersComeFromTheFileName(string prefix, string resolver, string session1Folder, string session2Folder)
        {
            // The test expects the name's date segment as the first folder, its session number
            // mapped by the resolver as the second and its currency as the third.
            var report1 = prefix + "20240202_1_USD_001.txt";
            var report2 = prefix + "20240202_2_USD_IN_001.txt";
            var settings = _ftp.CreateJob(prefix, report1, report2, "summary.txt");
            settings.FilePathResolverClassName = resolver;
            Run(settings, () => FilesIn(prefix, "in").Length == 0);
            // summary.txt matches no report name, so it falls back to the fixture time's date
            // folder; each backup folder mirrors the local one.
            foreach (var (folder, name) in new[] { ("20240202/" + session1Folder + "/USD", report1), ("20240202/" + session2Folder + "/USD", report2), ("20240105", "summary.txt") })
            {
                Assert.True(File.Exists(Path.Combine(settings.LocalDestinationDir, folder, name)), folder + "/" + name);
                Assert.Equal(new[] { name }, FilesIn(prefix, "bak/" + folder));
            }
        }

        [Fact]
        public void LocalPathLeavingTheDestinationIsRefused()
        {
            var settings = new FtpDownloadSettings { LocalDestinationDir = Directory.CreateTempSubdirectory("pbm-local").FullName };
            // The resolver is called directly with no server, and a name that climbs out of
            // LocalDestinationDir must throw.
            Assert.Throws<InvalidOperationException>(() => new CommonFilePathResolver().GetLocalFileFullPath(settings, new FtpListItem { Name = "../x.txt" }));
        }
    }
}
