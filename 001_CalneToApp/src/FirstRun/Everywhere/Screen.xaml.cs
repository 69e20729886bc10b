/*
 * Defines a user control for a first-run page that only loads its markup.
 */
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace CalneTo.App.FirstRun.Everywhere;

public sealed partial class Screen : Microsoft.UI.Xaml.Controls.UserControl
{
    public Screen() => InitializeComponent();
}
