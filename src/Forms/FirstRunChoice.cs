using System.Collections.Generic;

namespace ShackAssistant.Forms;

/// <summary>
/// Result of the first-run setup describing the chosen home location
/// and the collected station settings.
/// </summary>
public sealed record FirstRunChoice(
    Dictionary<string, string> Station,
    LogbookHome Home,
    string LocalPath,
    string ServerName,
    string ServerLogbook,
    bool RigAtStartup,
    bool RigctldEnabled,
    int RigctldPort);
