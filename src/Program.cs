using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using log4net;
using log4net.Config;

namespace PbmFileDownloader
{
    /// <summary>
    /// Starts one DownloadManger per job read from the jobs file and stops them all on Enter.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()));
            // The jobs file is the first argument, or DownloadJobs.json beside the program.
            var jobsFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "DownloadJobs.json");
            var jobs = JsonSerializer.Deserialize<FtpDownloadSettings[]>(File.ReadAllText(jobsFile));
            var downloadMangers = jobs.Select(job => new DownloadManger(job)).ToList();
            downloadMangers.ForEach(downloadManger => downloadManger.Start());
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            downloadMangers.ForEach(downloadManger => downloadManger.Stop());
        }
    }
}
