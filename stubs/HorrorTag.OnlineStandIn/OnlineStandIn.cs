// Stand-in for the HorrorTag online service (HORROR_TAG_SERVER) and the desktop release host
// (HAUNTED_HUNTER_UPDATE_URL), for local play and tests only. It keeps all state in memory and
// listens only on this machine's loopback address; it is not the production service.
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.OnlineStandIn;

/// <summary>Builds the stand-in web application: one origin serving every online route.</summary>
public static class StandInApp
{
    public const string DefaultUrl = "http://127.0.0.1:5180";

    /// <summary>
    /// Reads "--urls" (default <see cref="DefaultUrl"/>) and refuses any address that is not
    /// loopback. Settings: StandIn:ReconnectGraceSeconds, StandIn:PartyInviteSeconds,
    /// StandIn:ReleaseVersion, StandIn:ReleaseSequence.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var urls = builder.Configuration["urls"] ?? DefaultUrl;
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttp || !address.IsLoopback)
                throw new InvalidOperationException($"The stand-in listens only on a loopback http address, not '{url}'.");
        builder.WebHost.UseUrls(urls);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var app = builder.Build();
        var state = new StandInState(app.Configuration, app.Logger);
        app.Lifetime.ApplicationStopping.Register(state.Stop);
        app.UseWebSockets();
        // Route errors are thrown as StandInError and answered as {"detail": "..."}.
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (StandInError error) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = error.Status;
                await context.Response.WriteAsJsonAsync(new { detail = error.Message });
            }
        });

        app.MapGet("/ready", () => new { protocol = (int)MessageCodec.ProtocolVersion });
        state.MapRooms(app);
        state.MapMatchmaking(app);
        state.MapAccounts(app);
        MapReleases(app, new ReleaseShelf(app.Configuration));
        return app;
    }

    static void MapReleases(WebApplication app, ReleaseShelf shelf)
    {
        app.MapGet("/api/releases/latest", (HttpRequest request) => shelf.Manifest(Http.Origin(request), linux: false));
        app.MapGet("/api/releases/latest/linux", (HttpRequest request) => shelf.Manifest(Http.Origin(request), linux: true));
        app.MapGet("/api/releases/{releaseId}/{fileName}", (string releaseId, string fileName) =>
            shelf.Find(releaseId, fileName) is { } file
                ? Results.File(file, "application/zip")
                : throw new StandInError(404, "No such release artifact."));
    }
}

/// <summary>An error answered with its status and a {"detail"} body.</summary>
public sealed class StandInError(int status, string detail) : Exception(detail)
{
    public int Status { get; } = status;
}

static class Http
{
    /// <summary>32 random bytes as 43 URL-safe characters.</summary>
    public static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    public static Uri Origin(HttpRequest request) => new($"{request.Scheme}://{request.Host}/");

    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
    }

    public static bool SameSecret(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>Trims a display name and requires 1 to 32 characters.</summary>
    public static string Name(string? name, string what)
    {
        var trimmed = name?.Trim() ?? "";
        return trimmed.Length is >= 1 and <= 32 ? trimmed : throw new StandInError(400, $"The {what} must be 1 to 32 characters.");
    }
}

/// <summary>
/// The release the stand-in serves: one small zip per desktop target, built at start-up, with its
/// real size and SHA-256 in a manifest that ReleaseManifestValidator accepts.
/// </summary>
sealed class ReleaseShelf
{
    readonly string _version;
    readonly long _sequence;
    readonly string _commitSha;
    readonly (string Platform, string Architecture, string FileName, string Signing, byte[] Bytes)[] _files;

    public ReleaseShelf(IConfiguration configuration)
    {
        _version = configuration["StandIn:ReleaseVersion"] ?? "1.0.0";
        _sequence = configuration.GetValue("StandIn:ReleaseSequence", 1L);
        _files =
        [
            (ReleaseTargets.Windows, ReleaseTargets.X64, "Haunted-Hunter-Windows-x86_64.zip", "unsigned", []),
            (ReleaseTargets.MacOS, ReleaseTargets.Universal, "Haunted-Hunter-macOS-universal.zip", "adhoc-unnotarized", []),
            (ReleaseTargets.Linux, ReleaseTargets.X64, ReleaseTargets.LinuxPortableArchive, "unsigned", []),
        ];
        for (var index = 0; index < _files.Length; index++)
            _files[index].Bytes = BuildArchive(_files[index].Platform, _files[index].Architecture);
        // The stand-in has no release commit; the build is named by the SHA-1 of its archives.
        _commitSha = Convert.ToHexStringLower(SHA1.HashData(_files.SelectMany(file => file.Bytes).ToArray()));
    }

    string ReleaseId => $"r{_sequence}.1-{_commitSha}";

    public ReleaseManifest Manifest(Uri origin, bool linux) => new(
        ReleaseManifest.CurrentSchemaVersion, ReleaseManifest.ReleaseChannel, _version, _sequence, 1, ReleaseId, _commitSha,
        new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero),
        [.. _files.Where(file => linux || file.Platform != ReleaseTargets.Linux).Select(file => new ReleaseArtifact(
            file.Platform, file.Architecture, file.FileName, new Uri(origin, $"api/releases/{ReleaseId}/{file.FileName}"),
            Convert.ToHexStringLower(SHA256.HashData(file.Bytes)), file.Bytes.Length, file.Signing))]);

    public byte[]? Find(string releaseId, string fileName) =>
        releaseId == ReleaseId ? _files.FirstOrDefault(file => file.FileName == fileName).Bytes : null;

    byte[] BuildArchive(string platform, string architecture)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry("README.txt");
            entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var writer = new StreamWriter(entry.Open());
            writer.Write($"HorrorTag stand-in release {_version} (sequence {_sequence}) for {platform}/{architecture}.\n" +
                         "Built by stubs/HorrorTag.OnlineStandIn to exercise the desktop updater; it is not a game build.\n");
        }
        return stream.ToArray();
    }
}
