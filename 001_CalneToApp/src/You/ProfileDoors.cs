using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App;
using CalneTo.App.Shell;
using CalneTo.Core;
using System;
using System.Net.Http;
using Windows.Media.Protection.PlayReady;
using Windows.UI;

namespace CalneTo.App.You;

/// <summary>
/// The actions the profile page can trigger: sign in, open settings,
/// show the badges, open the garden, and read the current day.
/// </summary>
internal sealed record ProfileDoors(
    Action SignIn,
    Action Settings,
    Action<CalneTo.Core.Me.BadgesPage> Badges,
    Action Garden,
    Func<int?> Day);
