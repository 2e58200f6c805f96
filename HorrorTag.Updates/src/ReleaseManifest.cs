/*
 * Defines the JSON shape of a release manifest and its desktop artifacts, checks a deserialized
 * manifest against strict rules, and tags downloaded Windows archives with Internet-zone
 * provenance. ReleaseManifestValidator.Validate is the gate: it checks the manifest header, then
 * each artifact, then that the artifacts cover exactly the expected platform targets from one
 * origin, and it throws ReleaseManifestValidationException at the first broken rule. After
 * validation, FindArtifact picks the entry for the running platform and IsNewerThan compares
 * release order. WindowsInternetZoneMarker then writes a Zone.Identifier alternate data stream
 * beside a staged Windows archive and reads it back to confirm it.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace HorrorTag.Updates;

/// <summary>
/// Describes the desktop artifacts available under one immutable release.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReleaseManifest(
    int SchemaVersion,
    string Channel,
    string Version,
    long Sequence,
    int Attempt,
    string ReleaseId,
    string CommitSha,
    DateTimeOffset PublishedAt,
    IReadOnlyList<ReleaseArtifact> Artifacts)
{
    public const int CurrentSchemaVersion = 1;
    public const string ReleaseChannel = "release";

    /// <summary>
    /// Matches platform and architecture ordinally and case-sensitively and returns the first hit,
    /// or null. After Validate passes, at most one artifact can match, because duplicate targets
    /// are rejected.
    /// </summary>
    public ReleaseArtifact? FindArtifact(string platform, string architecture)
        => Artifacts.FirstOrDefault(artifact =>
            artifact.Platform.Equals(platform, StringComparison.Ordinal)
            && artifact.Architecture.Equals(architecture, StringComparison.Ordinal));

    /// <summary>
    /// Sequence decides first and attempt only breaks ties. For example, a manifest at (8, 1) is
    /// newer than (7, 5), and (7, 2) is newer than (7, 1), but (7, 1) is not newer than itself.
    /// </summary>
    public bool IsNewerThan(long sequence, int attempt)
        => Sequence > sequence || (Sequence == sequence && Attempt > attempt);
}

/// <summary>
/// Like the manifest record, this rejects JSON that carries properties it does not declare, so
/// unknown fields fail deserialization instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ReleaseArtifact(
    string Platform,
    string Architecture,
    string FileName,
    Uri Url,
    string Sha256,
    long SizeBytes,
    string Signing);

public static partial class ReleaseManifestValidator
{
    /// <summary>
    /// 5 GiB, which is 5,368,709,120 bytes; an artifact size must be at least 1 and at most this
    /// value.
    /// </summary>
    private const long MaximumArtifactBytes = 5L * 1024 * 1024 * 1024;

    [GeneratedRegex("^[0-9a-f]{40}$", RegexOptions.CultureInvariant)]
    private static partial Regex CommitShaPattern();

    /// <summary>
    /// Accepts three dot-separated numeric parts with an optional suffix that starts with '+' or
    /// '-', such as "1.4.0" or "1.4.0-beta.2".
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+(?:[+-][0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Limits the name to alphanumerics, '.', '_' and '-', with an alphanumeric first character and
    /// a ".zip" ending, so it cannot hold path separators.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z][0-9A-Za-z._-]{0,154}\.zip$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeZipFileNamePattern();

    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    public static void Validate(ReleaseManifest manifest)
    {
        Validate(manifest, null, false);
    }

    /// <summary>
    /// The trusted origin is checked before the manifest itself, so a bad origin is reported even
    /// when the manifest is null.
    /// </summary>
    public static void Validate(ReleaseManifest manifest, Uri? trustedArtifactOrigin = null, bool requireLinuxArtifact = false)
    {
        if (trustedArtifactOrigin is not null)
        {
            ValidateTrustedOrigin(trustedArtifactOrigin);
        }

        if (manifest is null)
        {
            throw new ReleaseManifestValidationException("The release manifest body cannot be null.");
        }
        if (manifest.SchemaVersion != ReleaseManifest.CurrentSchemaVersion)
        {
            throw new ReleaseManifestValidationException(
                $"Unsupported release manifest schema {manifest.SchemaVersion}.");
        }
        if (!string.Equals(manifest.Channel, ReleaseManifest.ReleaseChannel, StringComparison.Ordinal))
        {
            throw new ReleaseManifestValidationException("The release manifest channel is not supported.");
        }
        if (manifest.Sequence <= 0 || manifest.Attempt <= 0)
        {
            throw new ReleaseManifestValidationException(
                "The release sequence and attempt must be positive.");
        }
        if (string.IsNullOrEmpty(manifest.CommitSha) || !CommitShaPattern().IsMatch(manifest.CommitSha))
        {
            throw new ReleaseManifestValidationException(
                "The commit SHA must contain 40 lowercase hexadecimal characters.");
        }
        // Ties the ID to the other fields. For example, sequence 12, attempt 3 and a commit SHA
        // give "r12.3-" followed by that SHA, and any other ID string is rejected.
        var expectedReleaseId =
            $"r{manifest.Sequence}.{manifest.Attempt}-{manifest.CommitSha}";
        if (!string.Equals(manifest.ReleaseId, expectedReleaseId, StringComparison.Ordinal))
        {
            throw new ReleaseManifestValidationException(
                "The release ID does not match its sequence, attempt, and commit.");
        }
        if (string.IsNullOrEmpty(manifest.Version) || !VersionPattern().IsMatch(manifest.Version))
        {
            throw new ReleaseManifestValidationException("The release version is invalid.");
        }
        // The default DateTimeOffset is the minimum value with a zero offset, so a missing
        // timestamp in the JSON lands here.
        if (manifest.PublishedAt == default)
        {
            throw new ReleaseManifestValidationException("The release publication time is required.");
        }

        // Windows x86_64 and macOS universal are always required, and Linux x86_64 is added only
        // on request, so exactly two or three artifacts are expected.
        var expectedTargets = new List<(string Platform, string Architecture)>
        {
            (ReleaseTargets.Windows, ReleaseTargets.X64),
            (ReleaseTargets.MacOS, ReleaseTargets.Universal),
        };
        if (requireLinuxArtifact)
        {
            expectedTargets.Add((ReleaseTargets.Linux, ReleaseTargets.X64));
        }
        // The count check, the duplicate rejection in the loop and the final SetEquals together
        // allow exactly one artifact per expected target and nothing else.
        if (manifest.Artifacts is null || manifest.Artifacts.Count != expectedTargets.Count)
        {
            throw new ReleaseManifestValidationException(
                "The release manifest does not contain the required number of desktop artifacts.");
        }

        var targets = new HashSet<(string Platform, string Architecture)>();
        var trustedOrigin = trustedArtifactOrigin;
        foreach (var artifact in manifest.Artifacts)
        {
            ValidateArtifact(artifact, manifest.ReleaseId);
            // With no origin supplied, the first artifact's URL sets the origin and every later
            // artifact must share it. ValidateArtifact runs first, so that URL already passed the
            // scheme checks.
            trustedOrigin ??= artifact.Url;
            if (!HasSameOrigin(trustedOrigin, artifact.Url))
            {
                throw new ReleaseManifestValidationException(
                    "Release artifacts must use one trusted origin.");
            }
            if (!targets.Add((artifact.Platform, artifact.Architecture)))
            {
                throw new ReleaseManifestValidationException(
                    "The release manifest contains a duplicate artifact target.");
            }
        }
        // A platform or architecture outside the expected set makes the sets differ, even when the
        // count matched.
        if (!targets.SetEquals(expectedTargets))
        {
            throw new ReleaseManifestValidationException(
                "The release manifest does not contain the supported desktop targets.");
        }
    }

    private static void ValidateArtifact(ReleaseArtifact artifact, string releaseId)
    {
        if (artifact is null)
        {
            throw new ReleaseManifestValidationException("Release artifacts cannot be null.");
        }
        if (string.IsNullOrEmpty(artifact.Platform) || string.IsNullOrEmpty(artifact.Architecture))
        {
            throw new ReleaseManifestValidationException(
                "Each release artifact needs a platform and architecture.");
        }
        if (string.IsNullOrEmpty(artifact.FileName)
            || artifact.FileName.Length > 160
            || !SafeZipFileNamePattern().IsMatch(artifact.FileName))
        {
            throw new ReleaseManifestValidationException("A release artifact file name is invalid.");
        }
        // Only HTTPS is accepted, except plain HTTP to a loopback host. URLs with user info, a
        // query or a fragment are refused.
        if (artifact.Url is null
            || !artifact.Url.IsAbsoluteUri
            || (artifact.Url.Scheme != Uri.UriSchemeHttps
                && (artifact.Url.Scheme != Uri.UriSchemeHttp || !artifact.Url.IsLoopback))
            || !string.IsNullOrEmpty(artifact.Url.UserInfo)
            || !string.IsNullOrEmpty(artifact.Url.Query)
            || !string.IsNullOrEmpty(artifact.Url.Fragment))
        {
            throw new ReleaseManifestValidationException(
                "Release artifact URLs must use the manifest's trusted origin.");
        }
        // Segments keep their trailing slash, so for "/releases/r12.3-abc/Game.zip" the last
        // segment is "Game.zip". A path ending in "/" yields a segment that cannot equal a valid
        // file name.
        var urlFileName = artifact.Url.Segments.Length > 0
            ? Uri.UnescapeDataString(artifact.Url.Segments[^1])
            : string.Empty;
        if (!string.Equals(urlFileName, artifact.FileName, StringComparison.Ordinal))
        {
            throw new ReleaseManifestValidationException(
                "A release artifact URL does not match its file name.");
        }
        // The release ID must appear as a whole directory in the path, such as
        // ".../r12.3-abc/Game.zip", so each release's files live under their own path.
        if (!artifact.Url.AbsolutePath.Contains(
            $"/{releaseId}/",
            StringComparison.Ordinal))
        {
            throw new ReleaseManifestValidationException(
                "Release artifacts must use an immutable release-specific path.");
        }
        if (string.IsNullOrEmpty(artifact.Sha256) || !Sha256Pattern().IsMatch(artifact.Sha256))
        {
            throw new ReleaseManifestValidationException(
                "A release artifact SHA-256 checksum is invalid.");
        }
        if (artifact.SizeBytes <= 0 || artifact.SizeBytes > MaximumArtifactBytes)
        {
            throw new ReleaseManifestValidationException(
                "A release artifact size is outside the supported range.");
        }

        // Platforms outside the known three expect an empty string. Such an artifact would still
        // fail the target-set check after the loop.
        var expectedSigning = artifact.Platform switch
        {
            ReleaseTargets.Windows or ReleaseTargets.Linux => "unsigned",
            ReleaseTargets.MacOS => "adhoc-unnotarized",
            _ => string.Empty,
        };
        if (!string.Equals(artifact.Signing, expectedSigning, StringComparison.Ordinal))
        {
            throw new ReleaseManifestValidationException(
                "A release artifact has an unexpected signing status.");
        }
    }

    private static void ValidateTrustedOrigin(Uri sourceUri)
    {
        // Uses the same scheme, loopback and URL-part rules that ValidateArtifact applies to
        // artifact URLs.
        if (!sourceUri.IsAbsoluteUri
            || (sourceUri.Scheme != Uri.UriSchemeHttps
                && (sourceUri.Scheme != Uri.UriSchemeHttp || !sourceUri.IsLoopback))
            || !string.IsNullOrEmpty(sourceUri.UserInfo)
            || !string.IsNullOrEmpty(sourceUri.Query)
            || !string.IsNullOrEmpty(sourceUri.Fragment))
        {
            throw new ReleaseManifestValidationException(
                "The release manifest source is not a trusted HTTP(S) URL.");
        }
    }

    private static bool HasSameOrigin(Uri expected, Uri actual)
        => string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.IdnHost, actual.IdnHost, StringComparison.OrdinalIgnoreCase)
            && expected.Port == actual.Port;
}

public sealed class ReleaseManifestValidationException(string message) : Exception(message);

internal static class WindowsInternetZoneMarker
{
    internal const string AlternateDataStreamName = "Zone.Identifier";

    private const string InternetZoneContentType = "[ZoneTransfer]\r\n";
    /// <summary>
    /// Writes no byte-order mark and throws instead of substituting when a character cannot be
    /// encoded, so the bytes written are exactly what the read-back compares against.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// The marker is written only for the Windows artifact while running on Windows. Every other
    /// case skips it.
    /// </summary>
    internal static bool IsRequired(string? platform, bool isWindows)
        => isWindows && string.Equals(platform, ReleaseTargets.Windows, StringComparison.Ordinal);

    internal static string GetAlternateDataStreamPath(string archivePath)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new ArgumentException("The archive path cannot be blank.", nameof(archivePath));
        }
        // The colon syntax addresses a named NTFS stream, for example
        // "C:\\stage\\Game.zip:Zone.Identifier".
        return archivePath + ":" + AlternateDataStreamName;
    }

    /// <summary>
    /// Builds the stream body: the [ZoneTransfer] header, ZoneId=3 and HostUrl set to the full
    /// source URL, each line ending in CRLF.
    /// </summary>
    internal static byte[] CreateInternetZoneContent(Uri source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.IsAbsoluteUri
            || (source.Scheme != Uri.UriSchemeHttps
                && (source.Scheme != Uri.UriSchemeHttp || !source.IsLoopback))
            || !string.IsNullOrEmpty(source.UserInfo)
            || !string.IsNullOrEmpty(source.Query)
            || !string.IsNullOrEmpty(source.Fragment))
        {
            throw new ArgumentException(
                "Internet-zone provenance requires a trusted HTTP(S) source.",
                nameof(source));
        }

        // ZoneId=3 marks the file as originating from the Internet zone.
        var content = InternetZoneContentType
            + "ZoneId=3\r\n"
            + "HostUrl=" + source.AbsoluteUri + "\r\n";
        return Utf8WithoutBom.GetBytes(content);
    }

    internal static void MarkIfRequired(string archivePath, ReleaseArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if (!IsRequired(artifact.Platform, OperatingSystem.IsWindows()))
        {
            return;
        }

        // The content is built before the stream is opened, so an unacceptable URL throws
        // ArgumentException without touching the file. That exception is outside the catch below.
        var zoneStreamPath = GetAlternateDataStreamPath(archivePath);
        var expectedZoneContent = CreateInternetZoneContent(artifact.Url);
        try
        {
            // FileMode.Create replaces any existing zone stream. The using block closes the handle
            // before the read-back, because FileShare.None would otherwise block it.
            using (var zoneStream = new FileStream(
                zoneStreamPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.None))
            {
                zoneStream.Write(expectedZoneContent);
                zoneStream.Flush(flushToDisk: true);
            }

            // Reads the stream back and compares it byte for byte, so a write the file system
            // silently altered or dropped still fails.
            var writtenContent = File.ReadAllBytes(zoneStreamPath);
            if (!writtenContent.AsSpan().SequenceEqual(expectedZoneContent))
            {
                throw new IOException("The Windows Internet-zone marker could not be verified.");
            }
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            throw new IOException(
                "Windows could not preserve Internet-zone provenance for the staged update.",
                exception);
        }
    }
}

/// <summary>
/// These values are compared ordinally against manifest fields, so manifest strings must match them
/// exactly, including case.
/// </summary>
public static class ReleaseTargets
{
    public const string Windows = "windows";
    public const string MacOS = "macos";
    public const string Linux = "linux";
    public const string LinuxPortableArchive = "Haunted-Hunter-Linux-x86_64.zip";
    public const string X64 = "x86_64";
    public const string Universal = "universal";
}
