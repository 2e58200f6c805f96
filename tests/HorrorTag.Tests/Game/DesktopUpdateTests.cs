/*
 * Builds one release manifest with Windows, macOS and Linux artifacts and runs it through the
 * validator. It then asks whether the manifest is newer than a given build's sequence and attempt,
 * and which artifact fits a platform and architecture. A null expectation marks the build as
 * current, so no artifact lookup is made.
 */
using HorrorTag.Updates;
using Xunit;

namespace HorrorTag.Tests.Game;

/// <summary>GameRoot.DesktopUpdates.cs CheckAndStageDesktopUpdateAsync: whether a fetched manifest is an update for this build.</summary>
public class DesktopUpdateTests
{
    const string ReleaseId = "r12.2-0123456789abcdef0123456789abcdef01234567";

    /// <summary>
    /// Every artifact puts the release id in its download path and has a 64-character hash field
    /// and a size of 1000. Only the platform, architecture, file name and signing label differ.
    /// </summary>
    static ReleaseArtifact Artifact(string platform, string architecture, string signing) =>
        new(platform, architecture, $"game-{platform}.zip", new Uri($"https://downloads.example/{ReleaseId}/game-{platform}.zip"),
            new string('a', 64), 1000, signing);

    [Theory]
    [InlineData(12, 2, "linux", "x86_64", null)]       // this very build: up to date
    [InlineData(12, 1, "windows", "x86_64", true)]     // a rebuilt attempt of the same sequence
    [InlineData(11, 9, "macos", "universal", true)]
    [InlineData(11, 9, "linux", "x86_64", true)]
    [InlineData(11, 9, "windows", "arm64", false)]     // newer, but nothing for this target: a failed check
    public void A_newer_manifest_offers_the_artifact_for_this_desktop(long sequence, int attempt, string platform, string architecture, bool? found)
    {
        // The manifest is sequence 12, attempt 2. Its second id field is the release id with its
        // first six characters dropped.
        var manifest = new ReleaseManifest(1, "release", "1.4.0", 12, 2, ReleaseId, ReleaseId[6..], DateTimeOffset.UnixEpoch,
            [Artifact(ReleaseTargets.Windows, ReleaseTargets.X64, "unsigned"), Artifact(ReleaseTargets.MacOS, ReleaseTargets.Universal, "adhoc-unnotarized"),
             Artifact(ReleaseTargets.Linux, ReleaseTargets.X64, "unsigned")]);
        ReleaseManifestValidator.Validate(manifest, null, requireLinuxArtifact: true);
        // Sequence 12 attempt 2 equals the manifest, so it is not newer. 12/1 and 11/9 are older
        // builds, which shows the attempt only decides within one sequence.
        Assert.Equal(found is not null, manifest.IsNewerThan(sequence, attempt));
        if (found is null) return;
        var artifact = manifest.FindArtifact(platform, architecture);
        Assert.Equal(found, artifact is not null);
        // A found artifact must match both the requested platform and the requested architecture.
        if (artifact is not null) Assert.Equal((platform, architecture), (artifact.Platform, artifact.Architecture));
    }
}
