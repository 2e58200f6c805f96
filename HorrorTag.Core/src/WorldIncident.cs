using System;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// A world-time event record: what happened, on which tick and where,
/// the actors involved, a free-text detail, and optionally the floor and
/// the archetype of the hunter that caused it.
/// </summary>
public readonly record struct WorldIncident(
    IncidentKind Kind,
    int Tick,
    Vector2 Position,
    Guid? SourceActorId,
    Guid? TargetActorId,
    string Detail,
    int? Floor = null,
    HunterArchetype? SourceHunterArchetype = null);
