/*
 * Defines the card's camera contract: list cameras, start one, show a preview, and stop. Looked
 * frames and failures arrive through events.
 */
using Microsoft.UI.Xaml;
using CalneTo.Core.Protect;

namespace CalneTo.App.Protect.Card;

// What the card needs from whoever owns a camera: its cameras, a start and stop, a preview,
// and the frames it looked at.
internal interface ICardFrames
{
	event Action<LookedFrame>? Looked;
	event Action? Failed;
	Task<IReadOnlyList<CameraInfo>> CamerasAsync();
	Task<CameraStart> StartAsync(CameraInfo camera);
	UIElement Preview { get; }
	Task StopAsync();
}
