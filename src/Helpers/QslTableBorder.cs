namespace ShackAssistant.Helpers;

/// <summary>How a QSL label's QSO table is ruled: not at all, a line under each row, or a full grid.</summary>
public enum QslTableBorder { None, Lines, Grid }
