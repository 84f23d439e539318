/*
 * Declares download operations for posting patch bytes, opening response streams, resuming game
 * files from a byte offset, loading images and text, and querying remote file sizes. The stream
 * and size methods take a cancellation token; the image and text downloads do not.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Dalnerex.Library.Downloader;

public interface IDownloaderService
{
    Task<Stream> PostPatchContentStream(string url, byte[] patchContent, CancellationToken cancellationToken);
    Task<Stream> GetStream(string url, CancellationToken cancellationToken);
    /// <summary>
    /// One overload combines a CDN base with a file name, the other takes a full URL.
    /// </summary>
    Task<Stream> GetGameFileStream(string cdnBase, string fileName, long downloadOffset, CancellationToken cancellationToken);
    Task<Stream> GetGameFileStream(string urlToFile, long downloadOffset, CancellationToken cancellationToken);
    Task<BitmapImage> DownloadImage(string url);
    Task<string> DownloadFileString(string url);
    Task<long> GetFileSize(string url, CancellationToken cancellationToken);
}
