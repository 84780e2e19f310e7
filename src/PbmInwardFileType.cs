/*
 * Inward file kinds, stored in settings as an int; BoradCast gets timestamped backup names.
 */
namespace PbmFileDownloader
{
    public enum PbmInwardFileType
    {
        Clearing,
        BoradCast,
        Report
    }
}
