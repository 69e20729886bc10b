/*
 * Runs the reminders while the app runs. A one-shot timer on the UI queue wakes at ReminderClock's
 * next check; each check reads the facts fresh, posts at most one due reminder through
 * ReminderNotifier and keeps the returned memory. The user's settings, the memory and whether they
 * allowed reminders live in one JSON file in the data folder. Permission joins that allowance with
 * Windows' own setting, and Page builds the reminders screen's record from all of it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using CalneTo.Core.Reminders;

namespace CalneTo.App.Services;

/// <summary>The app's reminders: when they fire, what the user chose, and whether they may show.</summary>
public sealed class ReminderCenter
{
    private static readonly JsonSerializerOptions Json = new();
    /// <summary>The last center made, so Quit can save it on the way out.</summary>
    private static ReminderCenter? _current;

    private readonly Func<ReminderInputs> _facts;
    private readonly DispatcherQueueTimer _timer;
    private ReminderMemory _memory = new();
    /// <summary>The user's own answer to "allow reminders": null until asked.</summary>
    private bool? _allowed;
    private WindowsNotificationSetting _windows = WindowsNotificationSetting.Enabled;

    public ReminderCenter(DispatcherQueue ui, Func<ReminderInputs> facts)
    {
        _facts = facts;
        _timer = ui.CreateTimer();
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => Check();
        Load();
        _current = this;
    }

    /// <summary>The zone reminders are planned in: this PC's own.</summary>
    public static TimeZoneInfo Zone => TimeZoneInfo.Local;

    /// <summary>Settings, permission or plan changed.</summary>
    public event Action? Changed;

    /// <summary>Which nudges are on, and when.</summary>
    public ReminderSettings Settings { get; private set; } = new();

    /// <summary>Whether the person is on the journey, which picks the reminders' wording.</summary>
    public bool Journey => _facts().Journey;

    /// <summary>What may show, from Windows' setting and the user's own allowance.</summary>
    public ReminderPermission Permission =>
        _windows == WindowsNotificationSetting.Enabled && _allowed is null
            ? ReminderPermission.NotAsked
            : ReminderPermissions.Read(_windows, _allowed == true);

    /// <summary>Windows' group policy is what turned them off.</summary>
    public bool ByPolicy => _windows == WindowsNotificationSetting.DisabledByGroupPolicy;

    /// <summary>The user has answered the ask, either way.</summary>
    public bool Asked => _allowed is not null;

    /// <summary>Reads the memory and plans from now; the first check comes at once.</summary>
    public void Start()
    {
        ReadPermission();
        Check();
    }

    /// <summary>The user allowed reminders.</summary>
    public void Allow() => Answer(true);

    /// <summary>The user said not now.</summary>
    public void NotNow() => Answer(false);

    /// <summary>Reads Windows' notification setting again.</summary>
    public void ReadPermission()
    {
        var now = ReminderNotifier.Setting();
        if (now == _windows) return;
        _windows = now;
        Changed?.Invoke();
    }

    /// <summary>Stores new settings and plans again from them.</summary>
    public void Set(ReminderSettings settings)
    {
        Settings = settings;
        Refresh();
    }

    /// <summary>The facts changed: plans again from now.</summary>
    public void Refresh()
    {
        _memory = ReminderClock.Replan(Settings, _facts(), _memory, DateTimeOffset.Now, Zone);
        Save();
        Changed?.Invoke();
    }

    /// <summary>The window was looked at: the away count starts over.</summary>
    public void Opened()
    {
        var now = DateTimeOffset.Now;
        _memory = ReminderClock.Replan(Settings, _facts(), ReminderLogic.Opened(_memory, now, Zone), now, Zone);
        Save();
    }

    /// <summary>Saves the running center as the process leaves.</summary>
    public static void Quit() => _current?.Save();

    /// <summary>The reminders screen as it stands now.</summary>
    public ReminderPage Page()
    {
        var now = DateTimeOffset.Now;
        var inputs = _facts();
        var bar = Permission switch
        {
            ReminderPermission.NotAsked => ReminderPage.Banner.Ask,
            ReminderPermission.Denied => ReminderPage.Banner.Settings,
            ReminderPermission.Managed => ReminderPage.Banner.Managed,
            _ => ReminderPage.Banner.None,
        };
        var next = _memory.Plan.Where(r => r.FireAt > now).MinBy(r => r.FireAt);
        ReminderPage.Head line = Settings.CountOn == 0 ? new ReminderPage.Head.AllOff()
            : next is not null ? new ReminderPage.Head.Next(next.Moment, next.FireAt)
            : !inputs.ProtectionOn ? new ReminderPage.Head.ProtectionOff()
            : Settings.GoQuietWhenAway ? new ReminderPage.Head.Quiet()
            : new ReminderPage.Head.Count(Settings.CountOn);
        var stops = ReminderMoments.All.Select(m => new ReminderPage.Stop(
            m, Settings.At(m), Settings.IsOn(m), next?.Moment == m,
            ReminderPage.JobOf(m, inputs),
            // A slot with nothing to say shows the line the app sends when no streak runs.
            ReminderPage.Sample(m, Settings, inputs, _memory, now, Zone)
                ?? new PlannedReminder(m, ReminderLogic.Occurrence(now, Settings.At(m), Zone), ReminderLine.Off, 0, null, null, ReminderOpen.Today),
            ReminderPage.NoteOf(m, Settings, inputs, _memory.Plan, _memory, now, Zone))).ToList();
        return new ReminderPage(bar, line, stops);
    }

    private void Answer(bool allowed)
    {
        _allowed = allowed;
        if (allowed) ReminderNotifier.Register();
        Save();
        Changed?.Invoke();
    }

    /// <summary>One check: posts what is due, keeps the memory, and sets the next wake.</summary>
    private void Check()
    {
        var now = DateTimeOffset.Now;
        var step = ReminderClock.Step(Settings, _facts(), _memory, now, Zone, Permission == ReminderPermission.Allowed);
        _memory = step.Memory;
        if (step.Fire is { } fire) ReminderNotifier.Show(fire, Journey, Zone);
        Save();
        _timer.Interval = step.NextCheck - now;
        _timer.Start();
    }

    private static string File => Path.Combine(AppInfo.DataFolder, "reminders.json");

    private void Load()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return;
            var o = JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject;
            Settings = o?["settings"]?.Deserialize<ReminderSettings>(Json) ?? new();
            _memory = o?["memory"]?.Deserialize<ReminderMemory>(Json) ?? new();
            _allowed = o?["allowed"]?.GetValue<bool?>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            AppErrors.Note(e);
        }
    }

    private void Save() => Files.WriteWhole(File, new JsonObject
    {
        ["settings"] = JsonSerializer.SerializeToNode(Settings, Json),
        ["memory"] = JsonSerializer.SerializeToNode(_memory, Json),
        ["allowed"] = _allowed,
    }.ToJsonString());
}
