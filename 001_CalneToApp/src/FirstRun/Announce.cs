/*
 * Has a screen reader say a line without moving focus: the element's name is set to the words and
 * a polite live-region change is raised on its automation peer.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;

namespace CalneTo.App.FirstRun;

/// <summary>Polite announcements through an element's live region.</summary>
internal static class Announce
{
    /// <summary>Says text once the reader is idle; an element with no peer says nothing.</summary>
    public static void Polite(UIElement element, string text)
    {
        AutomationProperties.SetLiveSetting(element, AutomationLiveSetting.Polite);
        AutomationProperties.SetName(element, text);
        FrameworkElementAutomationPeer.FromElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
