/*
 * Holds one mutable ReadingPace value in a public field and has no behaviour of its own.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Languages;
using Windows.System;

namespace CalneTo.App.FirstRun;

public sealed class ReadingBox {
    public ReadingPace Pace;
}
