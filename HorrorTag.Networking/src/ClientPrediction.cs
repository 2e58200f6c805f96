/*
 * Keeps a locally predicted game view for one actor on top of authoritative snapshots. Predict
 * stores an outgoing command and applies its movement to the view at once. Accept swaps in a
 * snapshot, drops the commands the server has processed and replays the rest. Accept must run
 * first, because Predict refuses commands while there is no view.
 */
using HorrorTag.Core;

namespace HorrorTag.Networking;

public sealed class ClientPrediction
{
    private readonly List<PlayerCommand> _pending = new();
    private uint _sequence;

    public GameSimulation? View { get; private set; }
    public Guid ActorId { get; private set; }
    public int PendingCount => _pending.Count;

    public bool HasPendingInteraction => _pending.Any(command => command.Interact);

    public uint NextSequence() => ++_sequence;

    /// <summary>
    /// Pending commands are cleared on reset, on a change of actor or on a different round
    /// generation; with no view yet the comparison is against null, so the first call clears them.
    /// The sequence counter is raised to the server's count, and pending 5, 6, 7 with last sequence
    /// 6 leaves only 7 to replay.
    /// </summary>
    public void Accept(GameState snapshot, Guid actorId, bool reset = false)
    {
        if (!snapshot.Actors.TryGetValue(actorId, out ActorState actor))
            throw new InvalidDataException("Snapshot does not contain the local actor.");
        if (reset || ActorId != actorId ||
            View?.State.RoundGeneration != snapshot.RoundGeneration)
            _pending.Clear();
        ActorId = actorId;
        _sequence = Math.Max(_sequence, actor.LastCommandSequence);
        _pending.RemoveAll(command => command.Sequence <= actor.LastCommandSequence);
        if (View is null || View.State.House.Layout?.Seed != snapshot.House.Layout?.Seed)
            View = new GameSimulation(new GameConfig
            {
                MaxPlayers = 16,
                HouseWidth = snapshot.House.Layout?.Width ?? 72,
                HouseHeight = snapshot.House.Layout?.Depth ?? 52,
                MansionFloors = snapshot.House.Layout?.Floors ?? 3,
                RoundTimeSeconds = 360f,
                HidingTimeSeconds = 15f
            });
        View.ReplaceState(snapshot);
        foreach (PlayerCommand command in _pending)
            View.PredictLocalMovement(command);
    }

    public bool Predict(PlayerCommand command)
    {
        // Sequences must strictly increase and at most 64 commands may wait, so after 7 another 7
        // returns false.
        if (View is null || command.ActorId != ActorId ||
            _pending.Count >= 64 || _pending.Count > 0 && command.Sequence <= _pending[^1].Sequence)
            return false;
        _pending.Add(command);
        View.PredictLocalMovement(command);
        return true;
    }
}
