namespace ShackAssistant.Helpers;

/// <summary>What a decoded message is: a CQ, a message to a call, or anything else.</summary>
public enum DecodeKind { Cq, Directed, Other }
