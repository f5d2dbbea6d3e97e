namespace ShackAssistant.Helpers;

/// <summary>
/// The serial port settings for a radio driven through Hamlib. "Default" leaves that part
/// as it is.
/// </summary>
public record HamlibSerialConfig(
	string Port,
	int Baud,
	string DataBits = "Default",
	string StopBits = "Default",
	string Handshake = "Default",
	string Dtr = "Low",
	string Rts = "Low");
