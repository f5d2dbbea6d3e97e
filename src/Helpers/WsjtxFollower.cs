namespace ShackAssistant.Helpers;

/// <summary>Follows my own Tx message while transmitting: who I'm calling and
/// the report I send them. A changed message has to stay put for
/// <see cref="SettleMs"/> before <see cref="Due"/> hands out the call with
/// its grid and sent report.</summary>
public sealed class WsjtxFollower
{
    public const long SettleMs = 800;

    string? _de;
    string? _call, _grid, _sent;
    string? _given; string? _givenGrid, _givenSent;

    string? _logged;

    long _since;
    bool _waiting;

    /// <summary>Takes the Tx message of a status sent while transmitting and
    /// picks the call, the grid and the sent report out of it.</summary>
    public void Update(WsjtxStatus s, long nowMs)
    {
        // Only statuses sent while transmitting, with a Tx message, change the state.
        if (!s.Transmitting || s.TxMessage.Length == 0) return;
        // The settle timer restarts only when the text changes. A repeated text keeps its start
        // time.
        if (s.TxMessage != _text) { _text = s.TxMessage; _de = s.De;  _since = nowMs; }
        _call = Wsjtx.CallIn(_text, _de);
        _sent = Wsjtx.SentReport(_text);
        // The DX grid is taken only when the DX call is the station being called.
        _grid = _call != null && string.Equals(s.DxCall, _call, StringComparison.OrdinalIgnoreCase)
            ? s.DxGrid : "";
        _waiting = true;
    }

    string _text = "";

    /// <summary>What the settled Tx message puts on the record, once its settle
    /// has passed: (their call, their grid or "" when the DX call is another,
    /// the report sent or "" when none is in the message). Null when nothing
    /// is due, it is the call already on the record, or it was handed out already.</summary>
    public (string call, string grid, string sent)? Due(long nowMs)
    {
        // A change at 1000 ms is held at 1700 and handed out at 1800.
        if (!_waiting || nowMs - _since < SettleMs) return null;
        _waiting = false;
        // A message with no call clears the logged call, so that call can be handed out again
        // later.
        if (_call == null) { _logged = null; return null; }
        if (_call == _logged) return null;
        _logged = null;
        var grid = _grid ?? "";
        var sent = _sent ?? "";
        // Nothing is handed out unless the call is new, or a non-empty grid or report differs from
        // what was given.
        if (_call == _given && (grid.Length == 0 || grid == _givenGrid)
            && (sent.Length == 0 || sent == _givenSent)) return null;
        _given = _call;
        _givenGrid = grid;
        // An empty report does not overwrite the kept one.
        if (sent.Length > 0) _givenSent = sent;
        return (_call, grid, sent);
    }

    /// <summary>The handed-out values didn't get in: forget them so the same
    /// TX Status can go through again instead of being skipped as already done.</summary>
    public void NotTaken()
    {
        _given = _givenGrid = _givenSent = null;
    }

    public void Logged(string call)
    {
        _logged = (call ?? "").Trim().ToUpperInvariant();
        _given = _givenGrid = _givenSent = null;
    }
}
