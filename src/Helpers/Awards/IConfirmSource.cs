using ShackAssistant.Models;

namespace ShackAssistant.Helpers.Awards;

/// <summary>One place a QSO can be confirmed (LoTW, paper QSL, eQSL, Club Log); a lower Rank is a better source.</summary>
public interface IConfirmSource
{
    string Id { get; }
    string Name { get; }
    /// <summary>The one letter an award grid shows in a confirmed cell.</summary>
    string Letter { get; }
    int Rank { get; }
    bool IsConfirmed(QsoRecord r);
    /// <summary>When the QSO was confirmed here, "" when not known.</summary>
    string Date(QsoRecord r);
}
