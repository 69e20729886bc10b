/*
 * A clock-driven state machine for the card scanner. The platform reports camera start answers,
 * frames (brightness plus any decoded text), clock ticks and picture results, each with a `now` in
 * seconds. It then reads back State, CameraWanted and StartWanted. Every change runs through Step,
 * which raises Changed only when State or CameraWanted actually moved. State layers a timed
 * overlay (wrong card, picture reading or no card in a picture) over the camera's own state. Text
 * from the camera or from a picture goes through Read. A match sets a latch, calls onMatch once,
 * and makes every later call a no-op. Tick must be called regularly, because holds, hints and
 * timeouts only expire there.
 */
namespace CalneTo.Core.Protect;

/// <summary>
///     What the scanner shows. Lines are the card's own words for a card that isn't this
///     one; everything else is ours, so the platform says it once.
/// </summary>
public readonly record struct ScanState(ScanKind Kind, string? Line = null);

/// <summary>
///     The card scanner's state, with the timing inside it: a card that does not match
///     stays on screen for a moment, then the next card is read. A card that matches
///     ends it.
/// </summary>
/// <remarks>
///     The platform starts the camera and tells us what came back, what a frame said,
///     and where the clock is; this works out what to show and when to ask. After a
///     match the camera is never asked for again.
/// </remarks>
public sealed class CardScanner
{
    /// <summary>How long a card that does not match stays on screen before the next read.</summary>
    public const double WrongHold = 2.5;

    /// <summary>How long a picture that did not help stays on screen — someone is reading.</summary>
    public const double PictureHold = 5.0;

    /// <summary>After this long with no card, say how to use one.</summary>
    public const double HintAfter = 8.0;

    /// <summary>A lens this dark for this long means a covered lens, not a room.</summary>
    public const double DarkAfter = 1.0;

    /// <summary>
    ///     No frame this long after the last one. Not all the frames being dark — a room
    ///     can be dark entirely, and then the frames have arrived.
    /// </summary>
    public const double NoFrameAfter = 8.0;

    /// <summary>How long a camera may say it is starting before the scanner says so too.</summary>
    public const double StartGivesUp = 15.0;

    /// <summary>
    ///     One frame in three is read. Decoding a QR is a real job, and the card does not
    ///     get any easier to read at thirty frames a second.
    /// </summary>
    public const int LookEvery = 3;

    /// <summary>
    /// The camera's life. Paused is also the starting value, so nothing is lit until Begin or
    /// Resume.
    /// </summary>
    private enum Cam
    {
        Starting,
        Running,
        Denied,
        NoCamera,
        Busy,
        Lost,
        Paused
    }

    /// <summary>
    /// A message laid over the camera state; while it is not None, State shows it instead of the
    /// camera.
    /// </summary>
    private enum Over
    {
        None,
        Wrong,
        PictureReading,
        PictureNone
    }

    /// <summary>
    /// Supplied once in the constructor and called only from Read.
    /// </summary>
    private Func<string, ScanVerdict> _verdict;
    private Action<string> _onMatch;

    /// <summary>
    /// _view is only shown while _cam is Running; it moves between Looking, Hint and Dark.
    /// </summary>
    private Cam _cam;
    private ScanKind _view;
    /// <summary>
    /// Wrong and PictureNone expire at _overUntil, through Tick. PictureReading has no deadline and
    /// is cleared only by PictureRead or PictureCancelled.
    /// </summary>
    private Over _over;
    private string? _line;
    private double _overUntil;
    /// <summary>
    /// Start of the current stretch with no card read, used for HintAfter.
    /// </summary>
    private double _lookSince;
    /// <summary>
    /// Time of the last frame, or of the start answer before any frame. Tick measures NoFrameAfter
    /// from it.
    /// </summary>
    private double _lastFrame;
    private double _startedAt;
    /// <summary>
    /// When the current run of dark frames began; null after any bright frame.
    /// </summary>
    private double? _darkSince;
    /// <summary>
    /// Tells a camera that fed and then stopped (Lost) from one that never fed (Busy).
    /// </summary>
    private bool _sawFrame;
    /// <summary>
    /// A one-way latch: nothing sets it back to false.
    /// </summary>
    private bool _matched;

    /// <summary>
    ///     The scanner calls <paramref name="verdict" /> with the text of a card that
    ///     decoded, and when that text is this lock's card it also calls
    ///     <paramref name="onMatch" /> — which opens the lock.
    /// </summary>
    public CardScanner(Func<string, ScanVerdict> verdict, Action<string> onMatch)
    {
        // Begins Paused, so CameraWanted and StartWanted are false until Begin or Resume.
        _verdict = verdict;
        _onMatch = onMatch;
        _cam = Cam.Paused;
        _view = ScanKind.Looking;
    }

    /// <summary>
    /// Raised synchronously from Step after a change, and only when the visible State or
    /// CameraWanted differs. Changes to timers alone never raise it.
    /// </summary>
    public event Action? Changed;

    /// <summary>True once a card matched and the caller should be closed.</summary>
    public bool IsMatched => _matched;

    /// <summary>
    ///     True while the camera is wanted. When this turns false the scanner has got what
    ///     it needs; the lens light is a trust signal, not a decoration, so it goes out
    ///     here and not when the page is closed later.
    /// </summary>
    public bool CameraWanted => !_matched && _cam is Cam.Starting or Cam.Running;

    /// <summary>
    ///     True while the camera is being started and has not answered. The platform
    ///     starts the camera only on this, so it is not asked again when the answer
    ///     comes back as a failure.
    /// </summary>
    public bool StartWanted => !_matched && _cam == Cam.Starting;

    /// <summary>
    /// Priority is match, then overlay, then camera. A wrong card read from a picture while the
    /// camera is Denied shows Wrong for five seconds, then Denied again once Tick clears it.
    /// </summary>
    public ScanState State => _matched
        ? new ScanState(ScanKind.Matched)
        : _over switch
        {
            Over.PictureReading => new ScanState(ScanKind.PictureReading),
            Over.Wrong => new ScanState(ScanKind.Wrong, _line),
            Over.PictureNone => new ScanState(ScanKind.PictureNone),
            _ => _cam switch
            {
                Cam.Running => new ScanState(_view),
                Cam.Starting => new ScanState(ScanKind.Starting),
                Cam.Denied => new ScanState(ScanKind.Denied),
                Cam.NoCamera => new ScanState(ScanKind.NoCamera),
                Cam.Busy => new ScanState(ScanKind.Busy),
                Cam.Lost => new ScanState(ScanKind.Lost),
                _ => new ScanState(ScanKind.Paused)
            }
        };

    /// <summary>
    ///     Whether this frame is worth reading at all. One frame in three is; the rest are
    ///     left (<see cref="LookEvery" />). A function of the frame number, not of a timer,
    ///     so a pause or a slow decode cannot make the reads drift against the frames.
    /// </summary>
    public static bool Looks(long frame)
    {
        // Frames 0, 3, 6… are read; frames 1, 2, 4, 5… are not.
        return frame % LookEvery == 0;
    }

    /// <summary>
    /// Every public change except Resume and Retry goes through here; those two reach it through
    /// Begin.
    /// </summary>
    private void Step(Action change)
    {
        // Once the card has matched there is nothing left to say. Leaving it alone keeps
        // the final card on screen instead of racing the caller that is closing us.
        if (_matched) return;

        // ScanState is a record struct, so the comparison below is by value and includes Line. A
        // wrong card replaced by a different wrong card with another line still raises Changed.
        ScanState before = State;
        bool wasWanted = CameraWanted;
        change();
        if (State != before || CameraWanted != wasWanted) Changed?.Invoke();
    }

    /// <summary>Start the camera and count from now.</summary>
    public void Begin(double now)
    {
        // Starting from any state, including an earlier failure; the guards that stop unwanted
        // restarts are in Resume and Retry.
        Step(() =>
        {
            _cam = Cam.Starting;
            _startedAt = now;
        });
    }

    /// <summary>
    /// Only a camera still Starting takes an answer. One that arrives after Suspend, Failed or the
    /// 15-second give-up has moved _cam away is dropped.
    /// </summary>
    public void Answered(CameraStart answer, double now)
    {
        Step(() =>
        {
            if (_cam != Cam.Starting) return;

            // Any answer besides Started, Denied and NoCamera counts as Busy.
            _cam = answer switch
            {
                CameraStart.Started => Cam.Running,
                CameraStart.Denied => Cam.Denied,
                CameraStart.NoCamera => Cam.NoCamera,
                _ => Cam.Busy
            };

            if (_cam != Cam.Running) return;

            _view = ScanKind.Looking;
            // The hint and no-frame clocks start at the answer, not at Begin, so a slow start does
            // not bring the hint forward.
            _lookSince = _lastFrame = now;
            _darkSince = null;
            _sawFrame = false;
        });
    }

    /// <param name="luma">Mean brightness of the frame (<see cref="CardLuma.Mean" />).</param>
    /// <param name="text">The card in it, or null if no card was found.</param>
    public void Frame(double luma, string? text, double now)
    {
        // Frames arriving while the camera is not Running are ignored, including late ones after
        // Suspend.
        Step(() =>
        {
            if (_cam != Cam.Running) return;

            _lastFrame = now;
            _sawFrame = true;

            if (CardLuma.IsDark(luma))
            {
                // Example: dark frames from t=10.0 keep _darkSince at 10.0, and a frame at t=11.0
                // turns the view Dark, since 1.0 ≥ DarkAfter. Dark only replaces Looking or Hint.
                _darkSince ??= now;
                if (now - _darkSince >= DarkAfter && _view is ScanKind.Looking or ScanKind.Hint)
                    _view = ScanKind.Dark;
            }
            else
            {
                _darkSince = null;
                // Leaving Dark restarts the hint clock, so the hint does not appear the moment the
                // light comes back.
                if (_view == ScanKind.Dark)
                {
                    _view = ScanKind.Looking;
                    _lookSince = now;
                }
            }

            // Text is read even from a dark frame, so a card that decodes still counts.
            if (text != null) Read(text, false, now);
        });
    }

    /// <summary>
    /// Overlays expire first and without regard to the camera, so a Wrong shown over a Denied
    /// camera still clears.
    /// </summary>
    public void Tick(double now)
    {
        Step(() =>
        {
            if (_over is Over.Wrong or Over.PictureNone && now >= _overUntil)
            {
                _over = Over.None;
                _line = null;
            }

            if (_cam == Cam.Starting && now - _startedAt >= StartGivesUp) _cam = Cam.Busy;

            if (_cam != Cam.Running) return;

            // A camera that never sent a frame is Busy, not Lost, so the texts can tell "didn't
            // start" from "stopped".
            if (now - _lastFrame >= NoFrameAfter)
            {
                _cam = _sawFrame ? Cam.Lost : Cam.Busy;
                return;
            }

            // The hint waits while an overlay is up, so it never appears behind a wrong-card
            // message.
            if (_view == ScanKind.Looking && _over == Over.None && now - _lookSince >= HintAfter)
                _view = ScanKind.Hint;
        });
    }

    /// <summary>
    ///     The camera could not be reached or stopped working. Revoked is not here —
    ///     the platform folds that into <see cref="CameraStart.Denied" />, which needs
    ///     the Settings link rather than a Try again.
    /// </summary>
    public void Failed()
    {
        Step(() =>
        {
            // Only a live or starting camera can fail; Denied, NoCamera, Busy and Paused are kept
            // as they are.
            if (_cam is Cam.Starting or Cam.Running) _cam = Cam.Lost;
        });
    }

    /// <summary>The scanner left the screen. The camera stopped with it, and nothing is lit.</summary>
    public void Suspend()
    {
        Step(() =>
        {
            // Paused, unlike Busy or Lost, is one of the states Resume restarts.
            if (_cam is Cam.Starting or Cam.Running) _cam = Cam.Paused;
        });
    }

    /// <summary>
    ///     Back on screen: start the camera again if it was paused, refused or missing —
    ///     the last two may have changed while the scanner was away. Not after a match,
    ///     not while a picture is being read, and not after a failure that Try again answers.
    /// </summary>
    public void Resume(double now)
    {
        // Busy and Lost are left for Retry, and a picture being read keeps the camera off until it
        // comes back.
        if (_matched || _over == Over.PictureReading || _cam is not (Cam.Denied or Cam.NoCamera or Cam.Paused)) return;
        Begin(now);
    }

    /// <summary>Try again: start the camera afresh and look from now.</summary>
    public void Retry(double now)
    {
        // A camera that is starting or running is left alone; restarting it would throw
        // away the answer that is still on its way.
        if (_matched || _cam is Cam.Starting or Cam.Running) return;
        // Begin goes through Step, so its own check of _matched also covers a match that lands in
        // between.
        Begin(now);
    }

    /// <summary>
    ///     A picture was chosen and is being read. Kept separate from the camera because
    ///     decoding a picture takes a moment and says nothing yet: until it comes back the
    ///     header must not say the card was not handled.
    /// </summary>
    public void PictureStarted()
    {
        // Not tied to the camera state; it replaces any Wrong or PictureNone on screen, and clears
        // the previous line.
        Step(() =>
        {
            _over = Over.PictureReading;
            _line = null;
        });
    }

    /// <summary>
    ///     What a picture brought back: <paramref name="text" /> is the first QR in it
    ///     whatever it is, or null when there was none, and the verdict judges it. Only
    ///     this lock's card gets through.
    /// </summary>
    public void PictureRead(string? text, double now)
    {
        // Clears PictureReading first, so PictureNone or Wrong can take its place.
        Step(() =>
        {
            if (_over == Over.PictureReading) _over = Over.None;

            if (text == null)
            {
                _over = Over.PictureNone;
                _line = null;
                // The hold is counted from the answer, not from when the picture was chosen.
                _overUntil = now + PictureHold;
                return;
            }

            Read(text, true, now);
        });
    }

    /// <summary>
    ///     The dialog that chooses a picture went away without one, so the picture is no
    ///     longer being read.
    /// </summary>
    public void PictureCancelled()
    {
        // Only PictureReading is cleared; a Wrong or PictureNone still on screen keeps its own
        // deadline.
        Step(() =>
        {
            if (_over == Over.PictureReading) _over = Over.None;
        });
    }

    /// <summary>
    /// The guard reads as !picture &amp;&amp; (_over is Wrong or PictureNone) &amp;&amp; now &lt;
    /// _overUntil. Example: a wrong card at t=20 holds until 22.5. Camera reads at 21 are dropped,
    /// and reads resume at 22.5 even if Tick has not cleared the overlay yet.
    /// </summary>
    private void Read(string text, bool picture, double now)
    {
        // A card that didn't match stays on screen for a while — otherwise every frame
        // would page it away, and holding a card to the camera would be a flicker, not
        // a read. A picture lingers longer, because someone is here reading it.
        // A picture wins outright: the camera may have been holding a different card on
        // screen, and the one that was just chosen is the one that got decoded.
        if (!picture && _over is Over.Wrong or Over.PictureNone && now < _overUntil) return;

        // Any read, right or wrong, counts as activity and pushes the hint back.
        _lookSince = now;
        if (_view == ScanKind.Hint) _view = ScanKind.Looking;
        ScanVerdict verdict = _verdict(text);

        // onMatch runs inside Step before Changed. The matched State then differs from the one
        // before, so Changed follows, and after that Step returns early for every call.
        if (verdict.Match)
        {
            _matched = true;
            _over = Over.None;
            _line = null;
            _onMatch(text);
            return;
        }

        // Line is the verdict's own text, such as the older-card message with its tag; null gives
        // a Wrong with no line.
        _over = Over.Wrong;
        _line = verdict.Line;
        _overUntil = now + (picture ? PictureHold : WrongHold);
    }
}
