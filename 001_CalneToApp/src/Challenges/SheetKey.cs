/*
 * One key of a challenge sheet's foot: a CalneTo button drawn by ShopKit.Sx in one of four looks,
 * with an optional glyph before its words. Enabled and Busy redraw the button in place; while busy
 * it shows its busy note (or its label) and takes no taps.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shop;

namespace CalneTo.App.Challenges;

/// <summary>A sheet's key: label, look, tap, and the enabled and busy states the sheets set.</summary>
internal sealed class SheetKey : UserControl
{
    /// <summary>How the key looks: the filled brand key, the outlined one, the quiet one, the red one.</summary>
    public enum Look { Primary, Secondary, Quiet, Danger }

    private readonly string _label;
    private readonly Look _look;
    private readonly Action _onTap;
    private readonly string? _glyph;
    private readonly string? _busyNote;
    private bool _enabled = true;
    private bool _busy;

    public SheetKey(string label, Look look, Action onTap, string? glyph = null, string? busyNote = null)
    {
        _label = label;
        _look = look;
        _onTap = onTap;
        _glyph = glyph;
        _busyNote = busyNote;
        IsTabStop = false;
        Draw();
    }

    /// <summary>The button inside, which takes focus for the sheet.</summary>
    public Button Button { get; private set; } = null!;

    /// <summary>Whether the key takes taps.</summary>
    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; Draw(); }
    }

    /// <summary>Whether the key's work is under way: it shows the busy note and takes no taps.</summary>
    public bool Busy
    {
        get => _busy;
        set { if (_busy == value) return; _busy = value; Draw(); }
    }

    /// <summary>Builds the button for the current state and puts it in place of the last one.</summary>
    private void Draw()
    {
        ShopKit.Look look = _look switch
        {
            Look.Primary => ShopKit.Look.Primary,
            Look.Secondary => ShopKit.Look.Secondary,
            Look.Danger => ShopKit.Look.Danger,
            _ => ShopKit.Look.Quiet,
        };
        Button = ShopKit.Sx(_busy ? _busyNote ?? _label : _label, look,
            () => { if (_enabled && !_busy) _onTap(); }, false, _enabled && !_busy, _busy ? null : _glyph, false);
        Button.HorizontalAlignment = HorizontalAlignment.Stretch;
        Content = Button;
    }
}
