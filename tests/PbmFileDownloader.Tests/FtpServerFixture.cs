using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PbmFileDownloader.Tests
{
    /// <summary>
    /// One pyftpdlib server on localhost port 21 for the whole run, serving a temporary folder.
    /// </summary>
    public class FtpServerFixture : IDisposable
    {
        public const string UserName = "pbm";
        public const string Password = "pbm";
        public string Root { get; } = Directory.CreateTempSubdirectory("pbm-ftp").FullName;
        private readonly Process _server;

        public FtpServerFixture()
        {
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -p 21 -w -u {UserName} -P {Password} -d {Root}") { RedirectStandardError = true });
            _server.BeginErrorReadLine();
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("localhost", 21))
                    {
                        return;
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// A job on this server whose source and backup folders are /name/in and /name/bak, with
        /// the given files in the source folder, all modified long ago.
        /// </summary>
        public FtpDownloadSettings CreateJob(string name, params string[] fileNames)
        {
            Directory.CreateDirectory(Path.Combine(Root, name, "bak"));
            Directory.CreateDirectory(Path.Combine(Root, name, "in"));
            foreach (var fileName in fileNames)
            {
                var path = Path.Combine(Root, name, "in", fileName);
                File.WriteAllText(path, fileName);
                File.SetLastWriteTime(path, OldTime);
            }
            return new FtpDownloadSettings
            {
                JobName = name,
                Host = "localhost",
                UserName = UserName,
                Password = Password,
                FtpSourceDir = "/" + name + "/in",
                FtpBackUpDir = "/" + name + "/bak",
                LocalDestinationDir = Directory.CreateTempSubdirectory("pbm-local").FullName,
                CommaSeparatedFileExt = ".txt"
            };
        }

        private static readonly DateTime OldTime = new DateTime(2024, 1, 5, 14, 30, 0);

        /// <summary>
        /// Polls for at most 30 seconds; the caller's asserts tell whether it came.
        /// </summary>
        public static void WaitFor(Func<bool> done)
        {
            for (var attempt = 0; attempt < 300 && !done(); attempt++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }
    }

    [CollectionDefinition("ftp")]
    public class FtpServerCollection : ICollectionFixture<FtpServerFixture>
    {
    }
}
