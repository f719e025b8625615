/*
 * Immutable progress snapshot of a direct download; total size may be unknown.
 */
namespace TorrentClient.Streaming.DirectDownload;

public sealed record DirectDownloadProgress(
	long BytesReceived,
	long? TotalBytes,
	double BytesPerSecond,
	double Percent);
