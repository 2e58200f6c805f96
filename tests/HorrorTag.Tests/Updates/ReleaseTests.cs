/*
 * Checks that ReleaseManifestValidator refuses a manifest that breaks any one of its rules, and
 * that DesktopReleaseClient keeps a downloaded artifact only when its bytes match the declared
 * size and SHA-256 checksum. Each test starts from a valid baseline manifest with a Windows
 * artifact of random bytes and a three-byte macOS artifact, then changes one field with `with`
 * expressions. Downloads come from an in-memory handler that counts its requests. Staging runs in
 * fresh temporary directories.
 */
using System.Net;
using System.Security.Cryptography;
using HorrorTag.Updates;
using Xunit;

namespace HorrorTag.Tests.Updates;

public class ReleaseTests
{
    const string Commit = "0123456789abcdef0123456789abcdef01234567";
    const string ReleaseId = "r12.2-" + Commit;
    /// <summary>
    /// Generated once for the class, 150,000 bytes. The tampered copy below flips only the last
    /// byte, so its length still matches the declared size.
    /// </summary>
    static readonly byte[] Windows = RandomNumberGenerator.GetBytes(150_000);

    /// <summary>
    /// Builds the URL and file name from the same platform, so they agree unless a test changes
    /// one. The declared checksum and size are the lowercase hex SHA-256 and length of content.
    /// host lets a test move one artifact to another origin.
    /// </summary>
    static ReleaseArtifact Artifact(string platform, string architecture, string signing, byte[] content, string host = "downloads.example") =>
        new(platform, architecture, $"Haunted-Hunter-{platform}.zip",
            new Uri($"https://{host}/releases/{ReleaseId}/Haunted-Hunter-{platform}.zip"),
            Convert.ToHexStringLower(SHA256.HashData(content)), content.Length, signing);

    /// <summary>
    /// The Windows artifact is always at index 0 and the macOS artifact at index 1, with any extras
    /// after them. Tests rely on this order when they index Artifacts.
    /// </summary>
    static ReleaseManifest Manifest(params ReleaseArtifact[] extra) =>
        new(1, "release", "1.4.0", 12, 2, ReleaseId, Commit, new DateTimeOffset(2026, 11, 20, 9, 0, 0, TimeSpan.Zero),
            [Artifact(ReleaseTargets.Windows, ReleaseTargets.X64, "unsigned", Windows),
             Artifact(ReleaseTargets.MacOS, ReleaseTargets.Universal, "adhoc-unnotarized", [1, 2, 3]), .. extra]);

    [Theory]
    [InlineData("release id", "release ID does not match")]
    [InlineData("foreign origin", "one trusted origin")]
    [InlineData("plain http", "URLs must use")]
    [InlineData("signing", "signing status")]
    [InlineData("unrequested linux", "required number")]
    [InlineData("url file name", "does not match its file name")]
    public void A_manifest_breaking_a_rule_is_refused(string rule, string reason)
    {
        var manifest = Manifest();
        var mac = manifest.Artifacts[1];
        // Each case changes one thing from the baseline. The default arm covers "url file name":
        // FileName no longer matches the last segment of the URL. "unrequested linux" adds a third
        // artifact.
        manifest = rule switch
        {
            "release id" => manifest with { ReleaseId = "r12.1-" + Commit },
            "foreign origin" => manifest with { Artifacts = [manifest.Artifacts[0], Artifact(mac.Platform, mac.Architecture, mac.Signing, [1, 2, 3], "mirror.example")] },
            "plain http" => manifest with { Artifacts = [manifest.Artifacts[0], mac with { Url = new Uri(mac.Url.AbsoluteUri.Replace("https", "http")) }] },
            "signing" => manifest with { Artifacts = [manifest.Artifacts[0], mac with { Signing = "unsigned" }] },
            "unrequested linux" => Manifest(Artifact(ReleaseTargets.Linux, ReleaseTargets.X64, "unsigned", [4])),
            _ => manifest with { Artifacts = [manifest.Artifacts[0], mac with { FileName = "Other.zip" }] },
        };
        // Assert.Throws returns the exception, so its message can be checked for the expected
        // reason fragment.
        Assert.Contains(reason, Assert.Throws<ReleaseManifestValidationException>(() => ReleaseManifestValidator.Validate(manifest)).Message);
    }

    [Fact]
    public async Task Staging_keeps_only_an_artifact_of_the_declared_size_and_checksum()
    {
        var directory = Directory.CreateTempSubdirectory("horror-tag-updates-").FullName;
        try
        {
            var manifest = Manifest();
            var artifact = manifest.Artifacts[0];
            var served = new ArtifactHandler(Windows);
            // Routing HttpClient through the handler means every download goes through it and is
            // counted in Requests.
            var client = new DesktopReleaseClient(new HttpClient(served));

            var staged = await client.StageArtifactAsync(manifest, artifact, directory, CancellationToken.None);
            // The staged path is expected to be directory/updates/ReleaseId/FileName.
            Assert.Equal(Path.Combine(directory, "updates", ReleaseId, artifact.FileName), staged);
            Assert.Equal(Windows, await File.ReadAllBytesAsync(staged));
            // A verified copy is reused without downloading again.
            Assert.Equal(staged, await client.StageArtifactAsync(manifest, artifact, directory, CancellationToken.None));
            // Two staging calls made only one request, so the second call reused the verified
            // file.
            Assert.Equal(1, served.Requests);

            // Same size, other bytes: the checksum refuses it and nothing is left behind.
            var tampered = Windows.ToArray();
            tampered[^1] ^= 0xFF;
            // A separate directory means the emptiness checks cannot see the good copy staged
            // above.
            var other = Directory.CreateTempSubdirectory("horror-tag-updates-").FullName;
            var bad = new DesktopReleaseClient(new HttpClient(new ArtifactHandler(tampered)));
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => bad.StageArtifactAsync(manifest, artifact, other, CancellationToken.None));
            Assert.Contains("integrity", refused.Message);
            Assert.Empty(Directory.GetFiles(other, "*", SearchOption.AllDirectories));
            // A body longer than declared stops early.
            var longer = new DesktopReleaseClient(new HttpClient(new ArtifactHandler([.. Windows, 0], declareLength: false)));
            // The body is 150,001 bytes and sends no Content-Length, so the client can only catch
            // the overrun while reading.
            refused = await Assert.ThrowsAsync<InvalidDataException>(() => longer.StageArtifactAsync(manifest, artifact, other, CancellationToken.None));
            Assert.Contains("exceeded its manifest size", refused.Message);
            Assert.Empty(Directory.GetFiles(other, "*", SearchOption.AllDirectories));
            Directory.Delete(other, true);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Serves the same body on every request. When declareLength is false, the response carries no
    /// length header.
    /// </summary>
    sealed class ArtifactHandler(byte[] body, bool declareLength = true) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            HttpContent content = declareLength ? new ByteArrayContent(body) : new StreamContent(new MemoryStream(body));
            // StreamContent over a seekable MemoryStream would report its length, so the header is
            // cleared explicitly.
            if (!declareLength) content.Headers.ContentLength = null;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }
}
