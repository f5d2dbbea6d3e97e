/*
 * Holds a serial link's port, speed and line settings as one value.
 */
using System.Net.Sockets;

namespace ShackAssistant.Helpers;

/// <summary>
/// Only Port and Baud are required; omitted settings take "Default" or "Low".
/// </summary>
public record HamlibSerialConfig(
    string Port,
    int Baud,
    string DataBits = "Default",
    string StopBits = "Default",
    string Handshake = "Default",
    string Dtr = "Low",
    string Rts = "Low");
