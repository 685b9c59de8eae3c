namespace Gaea.UI.Editors;

/// <summary>
/// Request a message to be sent in WPF based UIs.
/// </summary>
/// <param name="msg">Message that will display in UI.</param>
public delegate void RequestSendMessage(string msg);
