/*
 * Holds the current EmberDeck in memory and persists it as ember-deck.json. SceneFor asks the deck
 * for a day's scene without changing it, so the Next it returns must be passed to Played after the
 * scene plays, or the same draw is offered again.
 */
namespace CalneTo.Core.Moments;

using System.Text.Json.Nodes;

/// <summary>The per-streak deal's persisted half: ember-deck.json beside the local streak.
/// A stamp that does not parse is missing rather than corrupt, and a failed save loses one
/// draw, not the install.</summary>
public sealed class EmberDeckStore(MomentsFiles? files = null)
{
  private readonly MomentsFiles _files = files ?? MomentsFiles.Memory();

  /// <summary>
  /// A missing or unparsable file yields a deck built from null.
  /// </summary>
  public EmberDeck Deck { get; private set; } = EmberDeck.FromJson((files ?? MomentsFiles.Memory()).Read("ember-deck.json")) ?? new(null);

  /// <summary>Today's scene, and the deck it leaves behind, or null when the deal is spent
  /// for the day.</summary>
  public (EmberScene Scene, EmberDeck Next)? SceneFor(int day) => Deck.Dealing(day);

  public void Played(EmberDeck next)
  {
    Deck = next;
    _files.Write("ember-deck.json", next.ToJson());
  }
}
