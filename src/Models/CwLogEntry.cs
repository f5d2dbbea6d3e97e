/*
 * Holds one logged contact as a positional record, with optional band, mode, frequency, contest
 * and extra key-value fields.
 */
using System.Collections.Generic;

namespace ShackAssistant.Models;

/// <summary>
/// Band, Mode, Frequency and Contest default to empty strings, but Named defaults to null, not an
/// empty list.
/// </summary>
public sealed record CwLogEntry(
    string Callsign,
    string Name,
    string Locator,
    string RstSent,
    string RstReceived,
    string ExchangeSent,
    string ExchangeReceived,
    string Comment,
    string Band = "",
    string Mode = "",
    string Frequency = "",
    string Contest = "",
    IReadOnlyList<(string Key, string Value)>? Named = null);
