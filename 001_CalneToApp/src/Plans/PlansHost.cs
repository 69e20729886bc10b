/*
 * Overlays the plans sheet on the root grid and keeps it in step with the selling exchange and the
 * account. Events from both reach the UI thread through OnUi, where Follow opens or redraws the
 * sheet and AccountChanged passes a change of member to the seller. The plan is re-read when the
 * sheet opens, when a new member appears, and when the window comes to the front more than ten
 * minutes after the last read.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using CalneTo.App.Services;
using CalneTo.Core.Billing;

namespace CalneTo.App.Plans;

/// <summary>
/// Puts the plans sheet over the app shell and keeps it up to date.
/// </summary>
internal sealed class PlansHost
{
    private readonly Grid _root;
    private readonly Account _account;
    private readonly PlansDoors _doors;
    private readonly Func<bool> _canShow;
    private PlansSheet? _sheet;
    private string? _member;
    private DateTimeOffset _readAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Gets the exchange that drives the sheet.
    /// </summary>
    public WebSeller Seller { get; }

    /// <summary>
    /// True while the sheet is covering the window.
    /// </summary>
    public bool IsOpen => _sheet != null;

    public PlansHost(Grid root, Account account, WebSeller seller, PlansDoors doors, Func<bool> canShow)
    {
        _root = root;
        _account = account;
        Seller = seller;
        _canShow = canShow;
        // Seeded before the handlers are attached, so the first account event only acts on a real
        // change of member.
        _member = Member;

        // The sheet gets wrapped doors, so closing or setting a lock from it takes the sheet down
        // before the caller's own action runs.
        _doors = doors with
        {
            Close = () =>
            {
                Hide();
                doors.Close();
            },
            SetLock = () =>
            {
                Hide();
                doors.SetLock();
            }
        };

        seller.Changed += () => OnUi(Follow);
        account.Changed += () => OnUi(AccountChanged);
        seller.AccountChanged();
    }

    private string? Member => _account.SignedIn ? _account.User?.Id : null;

    /// <summary>
    /// Shows the sheet, with a plan marked on it if one is given.
    /// </summary>
    public void Open(string? marked)
    {
        if (_sheet != null) return;

        _sheet = new PlansSheet(Seller, _account, marked, _doors);
        Grid.SetRowSpan(_sheet, 2);
        Grid.SetColumnSpan(_sheet, 2);
        _root.Children.Add(_sheet);

        // The state on screen was read when the window opened. Someone may have bought since.
        if (_account.SignedIn) _ = ReadAsync();
    }

    public void Hide()
    {
        if (_sheet == null) return;
        _sheet.Leaving();
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    public void Redraw() => _sheet?.Redraw();

    /// <summary>
    /// Tells the exchange whether the window is the one in front.
    /// Coming to the front re-reads the plan, at most once every ten minutes.
    /// </summary>
    public void SetInFront(bool inFront)
    {
        Seller.SetInFront(inFront);
        // The first time in front always reads, because _readAt starts at MinValue. A read 11
        // minutes old triggers another; one 9 minutes old does not.
        if (inFront && _account.SignedIn && DateTimeOffset.UtcNow - _readAt > TimeSpan.FromMinutes(10))
            _ = ReadAsync();
    }

    /// <summary>
    /// Re-reads the plan of the signed-in account.
    /// </summary>
    private async Task ReadAsync()
    {
        // Stamped before the await, so SetInFront calls made during an in-flight read don't start
        // another.
        _readAt = DateTimeOffset.UtcNow;
        try
        {
            await _account.RefreshPlanAsync();
        }
        catch (Exception e) { AppErrors.Note(e); }
    }

    /// <summary>
    /// The exchange changed. Opens the sheet if it landed here from outside and may be shown,
    /// otherwise redraws it if it is showing.
    /// </summary>
    private void Follow()
    {
        // Opens with no marked plan only when the exchange reports Landed, no sheet is up and the
        // shell allows it. Otherwise an open sheet is redrawn.
        if (Seller.Landed && _sheet == null && _canShow()) Open(null);
        else _sheet?.Draw();
    }

    private void AccountChanged()
    {
        var member = Member;
        if (member != _member)
        {
            _member = member;
            Seller.AccountChanged();
            if (member != null) _ = ReadAsync();
        }
        _sheet?.Draw();
    }

    private void OnUi(Action action)
    {
        var dq = _root.DispatcherQueue;
        // Runs inline when already on the UI thread or when the grid has no dispatcher queue.
        // Errors are noted on both paths and never rethrown into the event source.
        if (dq == null || dq.HasThreadAccess)
        {
            try { action(); }
            catch (Exception e) { AppErrors.Note(e); }
            return;
        }
        dq.TryEnqueue(() =>
        {
            try { action(); }
            catch (Exception e) { AppErrors.Note(e); }
        });
    }
}
