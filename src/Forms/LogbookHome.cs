namespace ShackAssistant.Forms;

/// <summary>Where the first-run setup puts the logbook: a file here, a logbook on a server, or the one already open.</summary>
public enum LogbookHome { ThisComputer, Server, Keep }
