using System.Collections.Concurrent;
using System.Collections.Generic;

namespace HorrorTag.Core;

/// <summary>
/// The fixed content of an archived Case challenge: its house and case sites are built once from
/// the challenge alone (style, seed and rules), so lobby house settings never change them.
/// </summary>
public sealed class CaseArchiveContent
{
    private static readonly ConcurrentDictionary<CaseChallenge, CaseArchiveContent> Archives = new();
    private readonly CaseChallenge _challenge;
    private readonly Lazy<GameState> _archived;

    private CaseArchiveContent(CaseChallenge challenge)
    {
        _challenge = challenge;
        // The challenge's own rules on a default config, without the challenge id, generate the
        // house with its fuse circuit and case sites exactly as a plain Case round would.
        _archived = new Lazy<GameState>(() =>
            new GameSimulation(CaseSchedule.ApplyRules(new GameConfig(), challenge)).State);
    }

    /// <summary>Sites of the archived house, in ObservatoryCaseSiteKind order.</summary>
    public IReadOnlyList<ObservatoryCaseSite> Sites => _archived.Value.ObservatoryCase!.Sites;

    /// <summary>
    /// The archive of a challenge; its map content version must be the one this build holds for the
    /// style, otherwise the archived content cannot be reproduced.
    /// </summary>
    public static CaseArchiveContent Get(CaseChallenge challenge)
    {
        if (challenge.ContentVersion != CaseMapRules.ContentVersion(challenge.Style))
            throw new System.IO.InvalidDataException(
                $"Unsupported content version {challenge.ContentVersion} for {challenge.Id}.");
        return Archives.GetOrAdd(challenge, static key => new CaseArchiveContent(key));
    }

    /// <summary>A fresh copy of the archived house, so each round mutates its own doors and lights.</summary>
    public HouseState CreateHouse() => _archived.Value.House.Clone();

    public CaseSiteDefinition Definition(ObservatoryCaseSiteKind kind) => CaseMapRules.GetSite(_challenge.Style, kind);
}
