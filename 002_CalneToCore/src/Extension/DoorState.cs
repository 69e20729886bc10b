/*
 * Holds the first-run door as one of three kinds; each factory fills only the field its kind uses,
 * with a question when shut and an end time when settling.
 */
namespace CalneTo.Core.Extension;

/// <summary>
/// What the pre-flight shows behind the bubble: open, shut with a question, or settling until a time.
/// </summary>
public readonly record struct DoorState(DoorKind Kind, DoorAsk? Ask = null, DateTimeOffset? Until = null)
{
    /// <summary>No bubble. The default.</summary>
    public static DoorState Open { get; } = new(DoorKind.Open);

    /// <summary>
    /// Until stays null, so a shut door carries only its question.
    /// </summary>
    public static DoorState Shut(DoorAsk ask) => new(DoorKind.Shut, ask);

    public static DoorState Settling(DateTimeOffset until) => new(DoorKind.Settling, Until: until);

    public bool IsShut => Kind == DoorKind.Shut;

    public bool IsOpen => Kind == DoorKind.Open;
}
