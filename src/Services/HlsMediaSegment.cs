/*
 * Immutable record of one segment's address, with optional key address and initialization vector.
 */
namespace TorrentClient.Services;

public sealed record HlsMediaSegment(Uri Uri, Uri? KeyUri = null, byte[]? InitializationVector = null);
