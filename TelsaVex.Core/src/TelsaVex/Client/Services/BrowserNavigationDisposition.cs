namespace TelsaVex.Client.Services;

/// <summary>
/// Explicit values pin each disposition's numeric form.
/// </summary>
public enum BrowserNavigationDisposition
{
    /// <summary>Navigate the current tab.</summary>
    CurrentTab = 0,
    NewTab = 1,
    Blocked = 2
}
