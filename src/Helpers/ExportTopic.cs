namespace ShackAssistant.Helpers;

/// <summary>The kinds of file that are exported, each to its own folder (see ExportFolders).</summary>
public enum ExportTopic { Adif, Cabrillo, QslTemplates, Macros, Messages, Activations }
