/*
 * Fetches a JSON release manifest over HTTP, validates it, and stages one of its artifacts on disk
 * for the desktop updater. FetchManifestAsync reads at most 64 KiB within eight seconds and hands
 * the parsed manifest to ReleaseManifestValidator. StageArtifactAsync validates the manifest
 * again, confirms the artifact is the one it declares, and gives DesktopReleaseCache a download
 * callback. The cache either reuses an already verified file or streams a fresh copy into a
 * partial file. The download checks the declared size and SHA-256 as it writes, and disk-full I/O
 * errors come back as DesktopUpdateSpaceException.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace HorrorTag.Updates;

public sealed class DesktopReleaseClient {
  /// <summary>
  /// Both limits are applied per call through linked cancellation tokens. With CreateDefault's
  /// infinite client timeout, they are the only time limits on its requests.
  /// </summary>
  private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(8);
  private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);
  /// <summary>
  /// Web defaults match JSON property names case-insensitively and in camelCase.
  /// </summary>
  private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);
  private HttpClient http;
  private const int MaximumManifestBytes = 64 * 1024;

  public DesktopReleaseClient(HttpClient httpClient) => http = httpClient;

  public static DesktopReleaseClient CreateDefault() {
    // With redirects off, a 3xx answer reaches EnsureSuccessStatusCode and throws. With
    // decompression off, the bytes counted and hashed are exactly the bytes the server sent.
    var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false,
      AutomaticDecompression = DecompressionMethods.None, PooledConnectionLifetime = TimeSpan.FromMinutes(10) }) {
      Timeout = Timeout.InfiniteTimeSpan
    };
    http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("HauntedHunter", "desktop-updater"));
    return new DesktopReleaseClient(http);
  }

  public async Task<ReleaseManifest> FetchManifestAsync(Uri manifestUri,
      CancellationToken cancellationToken, bool requireLinuxArtifact = false) {
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeout.CancelAfter(ManifestTimeout);
    using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
    request.Headers.Accept.ParseAdd("application/json");
    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
      timeout.Token).ConfigureAwait(false);
    response.EnsureSuccessStatusCode();
    // A missing Content-Length passes this check; ReadBoundedContentAsync still enforces the cap
    // while reading.
    if (response.Content.Headers.ContentLength is > MaximumManifestBytes) {
      throw new InvalidDataException("The release manifest is too large.");
    }
    await using var source = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
    var content = await ReadBoundedContentAsync(source, MaximumManifestBytes, timeout.Token).ConfigureAwait(false);
    var manifest = JsonSerializer.Deserialize<ReleaseManifest>(content, ManifestJsonOptions);
    ReleaseManifestValidator.Validate(manifest, manifestUri, requireLinuxArtifact);
    return manifest;
  }

  public async Task<string> StageArtifactAsync(ReleaseManifest manifest, ReleaseArtifact artifact,
      string userDataDirectory, CancellationToken cancellationToken) {
    ArgumentNullException.ThrowIfNull(manifest);
    ArgumentNullException.ThrowIfNull(artifact);
    // The Linux artifact requirement is applied only when the artifact being staged is itself the
    // Linux one.
    ReleaseManifestValidator.Validate(manifest, requireLinuxArtifact: artifact.Platform == "linux");
    var declaredArtifact = manifest.FindArtifact(artifact.Platform, artifact.Architecture);
    // The artifact the manifest declares for this platform and architecture must equal the one
    // passed in. This stops a caller from pairing a valid manifest with a foreign URL, size or
    // hash.
    if (!Equals(declaredArtifact, artifact)) {
      throw new InvalidDataException("The selected artifact does not belong to the release manifest.");
    }
    try {
      // The cache decides whether to download at all; when it does, the callback writes into the
      // partial file stream the cache opened.
      return await DesktopReleaseCache.StageAsync(manifest, artifact, userDataDirectory,
        (destination, token) => DownloadArtifactAsync(artifact, destination, token), cancellationToken).ConfigureAwait(false);
    } catch (IOException error) when (DesktopReleaseCache.IsDiskFull(error)) {
      // The required figure is the declared artifact size. Available space is not measured here,
      // so it is reported as null.
      throw new DesktopUpdateSpaceException(artifact.SizeBytes, null, inner: error);
    }
  }

  private async Task DownloadArtifactAsync(ReleaseArtifact artifact, Stream destination, CancellationToken cancellationToken) {
    using var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    transfer.CancelAfter(DownloadTimeout);
    using var request = new HttpRequestMessage(HttpMethod.Get, artifact.Url);
    using var response = await http.SendAsync(request,
      HttpCompletionOption.ResponseHeadersRead, transfer.Token).ConfigureAwait(false);
    response.EnsureSuccessStatusCode();
    // A declared length that differs is rejected before any byte is written; a missing length is
    // left to the running count below.
    if (response.Content.Headers.ContentLength is { } length && length != artifact.SizeBytes) {
      throw new InvalidDataException("The update download size does not match its manifest.");
    }
    await using var source = await response.Content.ReadAsStreamAsync(transfer.Token).ConfigureAwait(false);
    using var checksum = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    var buffer = new byte[64 * 1024];
    long downloaded = 0;
    while (true) {
      var count = await source.ReadAsync(buffer, transfer.Token).ConfigureAwait(false);
      if (count == 0) {
        break;
      }
      downloaded += count;
      // The check runs before the chunk is hashed or written. For example, with SizeBytes 100000,
      // chunks of 65536 and 40000 bring the total to 105536, so the second chunk throws and never
      // reaches the destination.
      if (downloaded > artifact.SizeBytes) {
        throw new InvalidDataException("The update download exceeded its manifest size.");
      }
      checksum.AppendData(buffer.AsSpan(0, count));
      await destination.WriteAsync(buffer.AsMemory(0, count), transfer.Token).ConfigureAwait(false);
    }
    // Flushing before verification means a throw here leaves nothing for the cache to move into
    // place. The cache then deletes the partial file.
    await destination.FlushAsync(transfer.Token).ConfigureAwait(false);
    // The length comparison catches a body that ended early, which the overflow check in the loop
    // cannot see.
    if (downloaded != artifact.SizeBytes || !DesktopReleaseCache.ChecksumMatches(checksum.GetHashAndReset(), artifact.Sha256)) {
      throw new InvalidDataException("The update download failed integrity verification.");
    }
  }

  /// <summary>
  /// The buffer grows only up to the limit and fails as soon as the next chunk would pass it. With
  /// a limit of 65536, eight full 8192-byte reads fit exactly, and one more byte throws.
  /// </summary>
  private static async Task<byte[]> ReadBoundedContentAsync(Stream source, int maximumBytes,
      CancellationToken cancellationToken) {
    using var destination = new MemoryStream();
    var buffer = new byte[8192];
    while (true) {
      var count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
      if (count == 0) {
        return destination.ToArray();
      }
      if (destination.Length + count > maximumBytes) {
        throw new InvalidDataException("The release manifest is too large.");
      }
      await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
    }
  }
}

/// <summary>
/// Derives from IOException, so callers that catch I/O failures still see it, while RequiredBytes
/// and AvailableBytes carry the details.
/// </summary>
public sealed class DesktopUpdateSpaceException : IOException {
  public DesktopUpdateSpaceException(long requiredBytes, long? availableBytes, Exception? inner = null)
    : base("The update cache does not have enough free disk space.", inner) {
    RequiredBytes = requiredBytes;
    AvailableBytes = availableBytes;
  }

  public long RequiredBytes { get; }
  public long? AvailableBytes { get; }
}

/// <summary>
/// Stages verified release artifacts under the user data folder, one folder per release.
/// </summary>
internal static class DesktopReleaseCache {
  private const string CacheFolderName = "updates";

  /// <summary>
  /// Reuses an already staged artifact whose size and SHA-256 still match the manifest;
  /// otherwise downloads it to a partial file (the download checks size and SHA-256) and only then
  /// moves it into place.
  /// </summary>
  internal static async Task<string> StageAsync(ReleaseManifest manifest, ReleaseArtifact artifact,
      string userDataDirectory, Func<Stream, CancellationToken, Task> download, CancellationToken cancellationToken) {
    ArgumentException.ThrowIfNullOrWhiteSpace(userDataDirectory);
    // The release ID and file name passed manifest validation, so neither can leave the folder.
    var directory = Directory.CreateDirectory(
      Path.Combine(userDataDirectory, CacheFolderName, manifest.ReleaseId)).FullName;
    var stagedPath = Path.Combine(directory, artifact.FileName);
    if (!await IsVerifiedAsync(stagedPath, artifact, cancellationToken).ConfigureAwait(false)) {
      // The partial name sits beside the final path, so the move below stays within one folder.
      var partialPath = stagedPath + ".partial";
      try {
        await using (var destination = new FileStream(partialPath, FileMode.Create, FileAccess.Write,
          FileShare.None, 64 * 1024, FileOptions.Asynchronous)) {
          await download(destination, cancellationToken).ConfigureAwait(false);
        }
        // The overwrite replaces a staged file that exists but failed verification.
        File.Move(partialPath, stagedPath, overwrite: true);
      } finally {
        // Nothing is left behind after a failed or cancelled download; after the move this is a
        // no-op.
        File.Delete(partialPath);
      }
    }
    // Runs whether the file was reused or freshly downloaded.
    WindowsInternetZoneMarker.MarkIfRequired(stagedPath, artifact);
    return stagedPath;
  }

  /// <summary>
  /// ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL on Windows; ENOSPC (28 on Linux and macOS)
  /// elsewhere, where the raw errno is the exception's HResult.
  /// </summary>
  internal static bool IsDiskFull(IOException error) => OperatingSystem.IsWindows()
    ? error.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027)
    : error.HResult == 28;

  /// <summary>The manifest carries the SHA-256 as 64 lowercase hexadecimal characters.</summary>
  internal static bool ChecksumMatches(byte[] hash, string sha256) =>
    string.Equals(Convert.ToHexStringLower(hash), sha256, StringComparison.Ordinal);

  private static async Task<bool> IsVerifiedAsync(string path, ReleaseArtifact artifact,
      CancellationToken cancellationToken) {
    // The cheap size check rules out missing or truncated files before the full file is hashed.
    if (!File.Exists(path) || new FileInfo(path).Length != artifact.SizeBytes) {
      return false;
    }
    await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
      64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
    var hash = await SHA256.HashDataAsync(source, cancellationToken).ConfigureAwait(false);
    return ChecksumMatches(hash, artifact.Sha256);
  }
}
