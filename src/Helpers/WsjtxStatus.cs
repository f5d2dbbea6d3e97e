namespace ShackAssistant.Helpers;

/// <summary>A WSJT-X Status (type 1) as <see cref="Wsjtx.ParseStatus"/> reads it: my call, the DX
/// call and grid, whether it is transmitting and its Tx message, the dial frequency in Hz, the
/// mode, the client id and my grid.</summary>
public sealed record WsjtxStatus(
    string De, string DxCall, string DxGrid, bool Transmitting, string TxMessage,
    long Frequency, string Mode, string Id, string DeGrid);
