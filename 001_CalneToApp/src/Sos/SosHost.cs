/*
 * Shows an emergency sheet over the root grid while its SosRoom is open: the room raises Changed,
 * and Follow adds or removes the sheet to match.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Services;
using CalneTo.Core.Sos;

namespace CalneTo.App.Sos;

// The emergency sheet over the main view, and the one thing that decides
// whether it is up at all - the room says, the host is told.
internal sealed class SosHost
{
    private readonly Grid _root;
    private SosSheet? _sheet;

    public SosHost(Grid root, SosRoom room)
    {
        _root = root;
        Room = room;
        // Follow is not called here, so the sheet appears only on the room's next Changed.
        room.Changed += Follow;
    }

    // Builds the room with its lock and store, wires the lock's refusals
    // back to the room, and asks early how a phone can be reached.
    public static SosHost Make(
        Grid root, ProtectionWatcher watcher,
        PcStreak streak, Func<int> best)
    {
        var link = new SosLink(watcher, streak, best);
        var room = new SosRoom(link, SosLink.Store());
        // Set only after the room exists, since the room is built from the link.
        link.Refused = room.LockRefused;
        var host = new SosHost(root, room);
        // Not awaited; the answer lands in SosReachDoor.Known.
        _ = SosReachDoor.FindAsync();
        return host;
    }

    public SosRoom Room { get; }

    public void Open() => Room.Open();

    // Puts the sheet up and takes it down, and nothing else.
    public void Follow()
    {
        // The null checks keep repeated Changed events from adding a second sheet.
        if (Room.IsOpen && _sheet is null)
        {
            _sheet = new(Room);
            Grid.SetRowSpan(_sheet, 2);
            Grid.SetColumnSpan(_sheet, 2);
            _root.Children.Add(_sheet);
        }
        else if (!Room.IsOpen && _sheet is not null)
        {
            _root.Children.Remove(_sheet);
            _sheet = null;
        }
    }

    /// <summary>
    /// Does nothing while no sheet is up.
    /// </summary>
    public void Redraw() => _sheet?.Redraw();
}
