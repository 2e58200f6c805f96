/*
 * Records for cloud case data; evidence JSON with properties the record does not map fails
 * deserialization.
 */
using HorrorTag.Core;
using System.Text.Json.Serialization;

namespace HorrorTag.Networking;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CloudCaseEvidence(HouseStyle Style, CloudCaseRoutes Routes);

public sealed record CloudCaseProfile(
    Guid Id,
    int Revision,
    CloudCaseEvidence[] Evidence);
