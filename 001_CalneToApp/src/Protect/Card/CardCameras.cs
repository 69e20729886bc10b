namespace CalneTo.App.Protect.Card;

/// <summary>One camera the card can be read through.</summary>
/// <param name="FacesPerson"><c>true</c> when it faces the person.</param>
internal sealed record CameraInfo(string Id, string Name, bool FacesPerson);

/// <summary>One frame that was looked at: its luminance, and the text read from it.</summary>
internal readonly record struct LookedFrame(double Luma, string Text);
