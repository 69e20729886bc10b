/*
 * A first-run screen may offer an action as its default answer.
 */
namespace CalneTo.App.FirstRun;

// A first-run screen.
public interface IFirstRunScreen
{
	Action? Default { get; }   // the screen's default answer
}
