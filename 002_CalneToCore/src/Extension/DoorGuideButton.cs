namespace CalneTo.Core.Extension;

/// <summary>A button on the guide window. What it does lives in the platform.</summary>
public sealed record DoorGuideButton(string Text, DoorGuideAction Action, DoorGuideButtonKind Kind);
