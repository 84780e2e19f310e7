/*
 * Runs Program.Main end to end with a jobs file holding one fixture job. Console input is replaced
 * so that Enter arrives only once the job's backup file appears, after which Main stops the
 * managers and returns.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace PbmFileDownloader.Tests
{
    [Collection("ftp")]
    public class ProgramTests
    {
        private readonly FtpServerFixture _ftp;

        public ProgramTests(FtpServerFixture ftp)
        {
            _ftp = ftp;
        }

        /// <summary>
        /// Console input whose Enter comes only once the condition holds.
        /// </summary>
        private class EnterWhen : TextReader
        {
            private readonly Func<bool> _done;

            public EnterWhen(Func<bool> done)
            {
                _done = done;
            }

            public override string ReadLine()
            {
                // WaitFor gives up after 30 seconds, so Main always gets its Enter and the test
                // cannot hang.
                FtpServerFixture.WaitFor(_done);
                return "";
            }
        }

        [Fact]
        public void MainRunsTheJobsFileUntilEnter()
        {
            var settings = _ftp.CreateJob("main", "a.txt");
            var jobsFile = Path.GetTempFileName();
            // The settings go in as a one-element array, the shape Main deserializes.
            File.WriteAllText(jobsFile, JsonSerializer.Serialize(new[] { settings }));
            var backup = Path.Combine(_ftp.Root, "main", "bak", "20240105", "a.txt");
            // Main's Console.ReadLine now reads from this reader.
            Console.SetIn(new EnterWhen(() => File.Exists(backup)));
            Program.Main(new[] { jobsFile });
            Assert.True(File.Exists(backup));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(settings.LocalDestinationDir, "a.txt")));
        }
    }
}
