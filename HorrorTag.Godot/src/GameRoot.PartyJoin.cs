/*
 * Joins a party from the invite box by parsing a code or link against the lobby origin, fetching
 * credentials, joining through the party API and showing the returned view.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private async Task JoinPartyFromEntry(CancellationToken token)
    {
        // Unreadable input throws here, before any credential fetch or network call.
        if (!PartyInviteLink.TryRead(LobbyApi.Origin, _partyInviteEntry.Text, out string partyKey))
            throw new ArgumentException("Enter a valid party code or link.");
        PersistentPartyApi api = PartyApi;
        var credentials = await GetPartyCredentials(token);
        var view = await api.JoinAsync(credentials, partyKey, token);
        SetPartyView(view);
        // The box is cleared only after a successful join, so a failure anywhere above keeps the
        // entered text.
        _partyInviteEntry.Clear();
    }
}
