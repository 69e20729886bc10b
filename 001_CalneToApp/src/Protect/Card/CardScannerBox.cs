/*
 * Builds a scanner strip that shows a live camera view and reads card codes from it, or reads a
 * picked picture instead, and hands every result to a CardScanner that owns the scan's states. The
 * scanner raises Changed, and Sync answers by redrawing and by starting or stopping the camera
 * through ICardFrames so the device follows what the scanner wants. Frames arrive off the UI
 * thread and are queued onto the dispatcher, then dropped unless the control is loaded and the
 * camera is marked running. Loaded and Unloaded attach and detach the tick timer, visibility,
 * front-window and power hooks, which suspend or resume the scanner. Draw rebuilds the overlay and
 * status line from the scanner state, skipping work when nothing it depends on has changed.
 */
namespace CalneTo.App.Protect.Card;

// The scanner strip the add flows put at the top of the card page. Pointing the camera at
// the card is the front door, so this is a rectangle the live image sits in first, above
// the code fields, not an extra step between them.
//
// This file owns the camera lifecycle: picking which camera to use and remembering it
// (CameraChoice), reading a chosen picture (CardPictures), and offering the device's own
// privacy page when the camera is off.
//
// There are two lifetimes, and they don't mix. The scanner (State, Changed) is the flow.
// The camera is this control's own lifetime and stops whenever the control is unloaded;
// a frame that lands after Unloaded or a Stop is dropped.
internal sealed class CardScannerBox:Microsoft.UI.Xaml.Controls.UserControl {
   static readonly Windows.UI.Color BoxColor=CardArt.Hex(0x16141Cu);
   static readonly Windows.UI.Color White=Microsoft.UI.Colors.White;
   const string PhotoGlyph="\uEB9F";
   const string CameraGlyph="\uE714";
   const string HandGlyph="\uE946";
   readonly CalneTo.Core.Protect.CardScanner _scanner;
   readonly ICardFrames _frames;
   readonly double _height;
   readonly Microsoft.UI.Xaml.Controls.Grid _box;
   readonly Microsoft.UI.Xaml.Controls.Grid _picture=new();
   readonly Microsoft.UI.Xaml.Controls.Grid _overlay=new();
   readonly Microsoft.UI.Xaml.Controls.StackPanel _line=new() { Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=8,MinHeight=20 };
   /// <summary>
   /// Starts empty so Draw's camera count and the menu check work before any device lookup; it is
   /// replaced by each StartCameraAsync.
   /// </summary>
   System.Collections.Generic.IReadOnlyList<CameraInfo> _cameras=[];
   Microsoft.UI.Dispatching.DispatcherQueueTimer? _timer;
   CameraInfo? _camera;
   /// <summary>
   /// _starting covers the whole async start, so Sync never opens a second one; _running is true
   /// only after StartAsync answers Started, and it is the gate frames pass through.
   /// </summary>
   bool _loaded,_starting,_running,_choosing;
   /// <summary>
   /// _said is the last status text announced, and _drawn is the key of the last full Draw, which
   /// is reset to null to force the next one.
   /// </summary>
   string? _said,_drawn;

   public CardScannerBox(System.Func<string,CalneTo.Core.Protect.ScanVerdict> verdict,System.Action<string> onMatch,double height,
      System.Func<string>? feedCard=null) {
      _height=height;
      _scanner=new CalneTo.Core.Protect.CardScanner(verdict,onMatch);
      // Every scanner state change goes through Sync, which redraws and then adjusts the camera.
      _scanner.Changed+=Sync;
      _frames=Frames(feedCard);

      // Callbacks run on other threads. UI work hops to the captured dispatcher queue, and a
      // frame that lands after Unloaded does nothing.
      _frames.Looked+=frame => DispatcherQueue.TryEnqueue(() => { if(_loaded&&_running) _scanner.Frame(frame.Luma,frame.Text,Now); });
      _frames.Failed+=() => DispatcherQueue.TryEnqueue(() => _scanner.Failed());

      _box=new Microsoft.UI.Xaml.Controls.Grid { Height=height,CornerRadius=new(22),Background=new Microsoft.UI.Xaml.Media.SolidColorBrush(BoxColor) };
      _box.Children.Add(_picture);
      _box.Children.Add(_overlay);
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_box,CalneTo.Core.Protect.CardWords.ScannerName);

      var column=new Microsoft.UI.Xaml.Controls.StackPanel { Spacing=4 };
      // Live and polite: each status line is spoken when it lands, and it changes as
      // the scan works, so the user hears the progress without having to go and look.
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(_line,Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
      column.Children.Add(_line);
      column.Children.Add(CalneTo.App.Shell.Kit.Text(CalneTo.Core.Protect.CardWords.Consent,"SXCaption","SXText3Brush"));
      Content=CalneTo.App.Shell.Kit.Stack(10,_box,column);

      Loaded+=(_,_) => {
         // Loaded can fire more than once for one unload, so the flag keeps the handlers from
         // being attached twice.
         if(_loaded) return;
         _loaded=true;
         // The timer runs the scanner's timeouts: Frame only arrives while something
         // decodes, and a view isn't guaranteed to keep sending them once it's covered.
         _timer??=DispatcherQueue.CreateTimer();
         _timer.Interval=System.TimeSpan.FromMilliseconds(250);
         _timer.Tick+=OnTick;
         _timer.Start();
         // XamlRoot says when the host stops being visible.
         if(XamlRoot is { } root) root.Changed+=OnRoot;
         // Coming back to the front resumes the scan; focus changes don't show in XamlRoot.
         CalneTo.App.Shell.WindowFront.Changed+=OnFront;
         // Suspend and resume come as events: the machine can go to sleep with no cover,
         // focus, or XamlRoot change.
         Microsoft.Windows.System.Power.PowerManager.SystemSuspendStatusChanged+=OnPower;
         // A missing XamlRoot counts as visible, so the scan resumes rather than staying
         // suspended.
         if(XamlRoot?.IsHostVisible??true) _scanner.Resume(Now);
         Draw();
      };

      Unloaded+=(_,_) => {
         // This mirrors the Loaded guard, so detaching runs only once per attach.
         if(!_loaded) return;
         _loaded=false;
         if(_timer!=null) { _timer.Tick-=OnTick;_timer.Stop(); }
         if(XamlRoot is { } root) root.Changed-=OnRoot;
         CalneTo.App.Shell.WindowFront.Changed-=OnFront;
         Microsoft.Windows.System.Power.PowerManager.SystemSuspendStatusChanged-=OnPower;
         // The page is being left: the camera goes with it; the scanner is the flow and
         // survives the screen change on its own.
         _scanner.Suspend();
         // The release is started but not awaited; _running drops at once inside it, so frames
         // already queued are ignored.
         StopCameraAsync();
      };
   }

   public CalneTo.Core.Protect.ScanState State => _scanner.State;

   /// <summary>
   /// Monotonic seconds since boot, as a fraction: 1500 ms of TickCount64 gives 1.5, so scanner
   /// timeouts don't move when the wall clock is changed.
   /// </summary>
   static double Now => System.Environment.TickCount64/1000.0;

   static ICardFrames Frames(System.Func<string>? feedCard) => new CardCamera();

   /// <summary>
   /// Ticks every 250 ms while loaded, so the scanner can time out even when no frames arrive.
   /// </summary>
   void OnTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender,object args) => _scanner.Tick(Now);

   void OnRoot(Microsoft.UI.Xaml.XamlRoot sender,Microsoft.UI.Xaml.XamlRootChangedEventArgs args)
      { if(_loaded) { if(sender.IsHostVisible) _scanner.Resume(Now); else _scanner.Suspend(); } }

   // Back at the front resumes the scan, as long as the host is visible.
   void OnFront() { if(_loaded&&CalneTo.App.Shell.WindowFront.Active&&(XamlRoot?.IsHostVisible??true)) _scanner.Resume(Now); }

   // Going to sleep suspends the scan; waking resumes it when the host is visible.
   void OnPower(object? sender,object? args) => DispatcherQueue.TryEnqueue(() => {
      if(!_loaded) return;
      if(Microsoft.Windows.System.Power.PowerManager.SystemSuspendStatus==Microsoft.Windows.System.Power.SystemSuspendStatus.Entering) _scanner.Suspend();
      else if(XamlRoot?.IsHostVisible??true) _scanner.Resume(Now);
   });

   // Keeps the camera matched to what the scanner wants. Starting and stopping are async
   // (device lookup, permission prompt, release), hence the guards.
   void Sync() {
      Draw();
      // A start is begun only while none is pending and the control is loaded; a stop happens when
      // the camera is no longer wanted and is either open or still opening.
      if(_scanner.StartWanted&&!_starting&&_loaded) _ = StartCameraAsync();
      else if(!_scanner.CameraWanted&&(_running||_starting)) _ = StopCameraAsync();
   }

   async System.Threading.Tasks.Task StartCameraAsync() {
      _starting=true;
      try {
         // The device list is refreshed on every start, so cameras plugged in or removed since the
         // last one show in the menu.
         _cameras=await _frames.CamerasAsync();
         // Both the device lookup and the start can take a while, so the state is checked again
         // after each await: an unload or a change of mind in the scanner ends the start here.
         if(!_loaded||!_scanner.StartWanted) return;
         _camera=CameraChoice.Pick(_cameras,CameraChoice.Read());
         // No usable device is reported to the scanner as a start result, like any other answer
         // from StartAsync.
         if(_camera==null) { _scanner.Answered(CalneTo.Core.Protect.CameraStart.NoCamera,Now); return; }
         var result=await _frames.StartAsync(_camera);
         _running=result==CalneTo.Core.Protect.CameraStart.Started;
         // If the control was unloaded while the device opened, the camera is released and the
         // scanner is not told, since it has already been suspended.
         if(!_loaded) { await StopCameraAsync(); return; }
         _scanner.Answered(result,Now);
         // No longer wanted by the time it opened: let it go again.
         if(_running&&!_scanner.CameraWanted) await StopCameraAsync();
      } finally {
         _starting=false;
         // _starting is not part of Draw's key, so clearing _drawn forces the redraw that
         // re-enables the camera menu.
         _drawn=null;
         if(_loaded) Draw();
      }
      // A Sync that arrived while _starting was true did nothing; this repeats it once the start
      // is over if the scanner still wants the camera and it isn't running.
      if(_loaded&&_scanner.StartWanted&&!_running) Sync();
   }

   async System.Threading.Tasks.Task StopCameraAsync() {
      // Marked off first so frames still in flight are dropped, then released.
      _running=false;
      await _frames.StopAsync();
      _drawn=null;
      if(_loaded) Draw();
   }

   async System.Threading.Tasks.Task UseCameraAsync(CameraInfo camera) {
      // A switch is ignored while a start is in progress or when the chosen camera is already in
      // use.
      if(_starting||camera.Id==_camera?.Id) return;
      // The choice is stored before the stop, so the next start's CameraChoice.Pick is made with
      // the new id.
      CameraChoice.Remember(camera.Id);
      await StopCameraAsync();
      // The scan starts over on the new camera.
      _scanner.Begin(Now);
   }

   async System.Threading.Tasks.Task ChoosePictureAsync() {
      // Guarded so only one picker is open at a time.
      if(_choosing||XamlRoot?.ContentIslandEnvironment is not { } environment) return;
      _choosing=true;
      try {
         var picker=new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation=Windows.Storage.Pickers.PickerLocationId.PicturesLibrary };
         foreach(var type in new[] { ".png",".jpg",".jpeg",".bmp",".gif",".webp",".heic",".tif",".tiff" }) picker.FileTypeFilter.Add(type);
         // A desktop app must tie FileOpenPicker to a window handle before showing it.
         WinRT.Interop.InitializeWithWindow.Initialize(picker,Microsoft.UI.Win32Interop.GetWindowFromWindowId(environment.AppWindowId));
         Windows.Storage.StorageFile? file;
         // A picker that throws a COMException is treated like a dismissed one, and the method
         // returns with no scanner call.
         try { file=await picker.PickSingleFileAsync(); } catch(System.Runtime.InteropServices.COMException) { return; }
         // A dismissed picker returns null; an unload during the pick also ends the method here,
         // before the scanner hears about a picture.
         if(file==null||!_loaded) return;
         // The scanner is told first, so it can show its reading state while the file is turned to
         // greyscale.
         _scanner.PictureStarted();
         var grey=await CardPictures.GreyAsync(file);
         // The decode runs off the UI thread: a picture is far bigger than the feed and
         // a slow one would freeze the page mid-scan.
         var read=grey is null ? null : await System.Threading.Tasks.Task.Run(() => CardCode.ReadPicture(grey.Value.Gray,grey.Value.Width,grey.Value.Height));
         // A picture that fails to load gives a null read, which reaches PictureRead just like a
         // picture that holds no code.
         if(_loaded) _scanner.PictureRead(read,Now);
      } finally { _choosing=false; }
   }

   void Draw() {
      var state=_scanner.State;
      // The key gathers everything the drawing depends on: state kind and line, camera count and
      // choice, whether the camera runs, and which preview element is in use.
      var key=$"{state.Kind}|{state.Line}|{_cameras.Count}|{_camera?.Id}|{_running}|{_frames.Preview?.GetHashCode()}";
      // Draw runs on every Changed, so an unchanged key means no rebuild and no repeated
      // announcement.
      if(key==_drawn) return;
      _drawn=key;

      // The preview is shown only while the camera is marked running, so a stopped camera leaves
      // the well empty.
      var preview=_running ? _frames.Preview : null;
      if(preview==null) _picture.Children.Clear();
      else if(_picture.Children.Count!=1||!ReferenceEquals(_picture.Children[0],preview)) {
         _picture.Children.Clear();
         // A XAML element can have only one parent, so the preview is taken out of any panel that
         // still holds it before it is added here.
         if(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(preview) is Microsoft.UI.Xaml.Controls.Panel parent) parent.Children.Remove(preview);
         _picture.Children.Add(preview);
      }

      // The overlay is rebuilt in full each time, so nothing from an earlier state is left behind.
      _overlay.Children.Clear();
      switch(state.Kind) {
      case CalneTo.Core.Protect.ScanKind.Denied:
         // The camera-off panel offers the device's camera privacy settings as the main way out,
         // and a picture as the other.
         _overlay.Children.Add(Panel(CalneTo.Core.Protect.CardWords.CameraOffTitle,CalneTo.Core.Protect.CardWords.CameraOffLine,
            Small(CalneTo.Core.Protect.CardWords.OpenSettings,true,() => _ = Windows.System.Launcher.LaunchUriAsync(new System.Uri("ms-settings:privacy-webcam"))),
            ChoosePicture()));
         break;
      case CalneTo.Core.Protect.ScanKind.NoCamera:
         _overlay.Children.Add(Panel(CalneTo.Core.Protect.CardWords.NoCameraTitle,CalneTo.Core.Protect.CardWords.NoCameraLine,ChoosePicture()));
         break;
      case CalneTo.Core.Protect.ScanKind.Busy:
         _overlay.Children.Add(Panel(CalneTo.Core.Protect.CardWords.BusyTitle,CalneTo.Core.Protect.CardWords.BusyLine,
            Small(CalneTo.Core.Protect.CardWords.TryAgain,true,() => _scanner.Retry(Now)),ChoosePicture()));
         break;
      case CalneTo.Core.Protect.ScanKind.Lost:
         _overlay.Children.Add(Panel(CalneTo.Core.Protect.CardWords.LostTitle,CalneTo.Core.Protect.CardWords.LostLine,
            Small(CalneTo.Core.Protect.CardWords.TryAgain,true,() => _scanner.Retry(Now)),ChoosePicture()));
         break;
      default:
         // While starting, paused, or reading a picture with no live view behind it, a ring sits
         // in the well; when paused the ring is shown but not spinning.
         if(state.Kind is CalneTo.Core.Protect.ScanKind.Starting or CalneTo.Core.Protect.ScanKind.Paused
            ||state.Kind==CalneTo.Core.Protect.ScanKind.PictureReading&&!_running)
            _overlay.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressRing { IsActive=state.Kind!=CalneTo.Core.Protect.ScanKind.Paused,Width=22,Height=22,Foreground=new Microsoft.UI.Xaml.Media.SolidColorBrush(White) });
         _overlay.Children.Add(Corners(state.Kind));
         var actions=new Microsoft.UI.Xaml.Controls.Grid { Padding=new(12) };
         // The camera menu appears only when there is more than one camera to choose from.
         if(_cameras.Count>1) actions.Children.Add(CameraMenu());
         var choose=Chrome(PhotoGlyph,CalneTo.Core.Protect.CardWords.ChoosePicture,() => _ = ChoosePictureAsync());
         choose.HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Right;
         choose.VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Bottom;
         actions.Children.Add(choose);
         _overlay.Children.Add(actions);
         break;
      }

      // The status line under the box: its words, brush and icon for each state.
      var (text,brush,icon)=state.Kind switch {
         CalneTo.Core.Protect.ScanKind.Looking => (CalneTo.Core.Protect.CardWords.Looking,"SXText2Brush",(string?)null),
         CalneTo.Core.Protect.ScanKind.Hint => (CalneTo.Core.Protect.CardWords.Hint,"SXSunInkBrush",HandGlyph),
         CalneTo.Core.Protect.ScanKind.Dark => (CalneTo.Core.Protect.CardWords.Dark,"SXSunInkBrush","\uE706"),
         CalneTo.Core.Protect.ScanKind.Matched => (CalneTo.Core.Protect.CardWords.Match,"SXLeafInkBrush","\uEC61"),
         CalneTo.Core.Protect.ScanKind.Wrong => (state.Line,"SXCoralInkBrush","\uE783"),
         CalneTo.Core.Protect.ScanKind.PictureReading => (CalneTo.Core.Protect.CardWords.PictureReading,"SXText2Brush",(string?)null),
         CalneTo.Core.Protect.ScanKind.PictureNone => (CalneTo.Core.Protect.CardWords.PictureNone,"SXCoralInkBrush",PhotoGlyph),
         CalneTo.Core.Protect.ScanKind.Denied or CalneTo.Core.Protect.ScanKind.NoCamera or CalneTo.Core.Protect.ScanKind.Busy or CalneTo.Core.Protect.ScanKind.Lost
            => (CalneTo.Core.Protect.CardWords.OrPicture,"SXText3Brush",(string?)null),
         _ => ((string?)null,"SXText2Brush",(string?)null),
      };
      _line.Children.Clear();
      if(icon!=null) {
         var marker=CalneTo.App.SleepMode.SleepKit.Glyph(icon,13,CalneTo.App.SleepMode.SleepKit.B(brush));
         marker.VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center;
         _line.Children.Add(marker);
      }
      if(text!=null) _line.Children.Add(CalneTo.App.Shell.Kit.Text(text,"SXLabel",brush));
      // The same words the box shows: a screen reader announces the status the user sees,
      // never a second copy that could drift out of step with it.
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_line,text??"");
      // Speaks each new status once. Suppressed before the control loads so the page's own
      // announcement isn't doubled by the first Draw.
      if(text!=null&&text!=_said&&_loaded) CalneTo.App.FirstRun.Announce.Polite(_line,text);
      // _said is stored even before load, so text drawn before the control loads is not announced
      // later on the first loaded Draw.
      _said=text;
   }

   // What every camera state draws at the scanner's centre: a heading, a plain line, and the
   // actions that get the user out of it.
   static Microsoft.UI.Xaml.FrameworkElement Panel(string title,string line,params Microsoft.UI.Xaml.Controls.Button[] actions) {
      // The panel takes the dark theme because the well behind it is always dark, whatever the
      // app's theme.
      var column=new Microsoft.UI.Xaml.Controls.StackPanel {
         Spacing=8,Padding=new(24),
         VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center,
         HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Center,
         MaxWidth=460,RequestedTheme=Microsoft.UI.Xaml.ElementTheme.Dark,
      };
      var head=CalneTo.App.Shell.Kit.Text(title,"SXSubtitle");
      head.Foreground=new Microsoft.UI.Xaml.Media.SolidColorBrush(White);
      head.TextAlignment=Microsoft.UI.Xaml.TextAlignment.Center;
      head.HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Center;
      column.Children.Add(head);
      var body=CalneTo.App.Shell.Kit.Text(line,"SXBody");
      body.Foreground=new Microsoft.UI.Xaml.Media.SolidColorBrush(CardArt.Hex(0xC0BDCBu));
      body.TextAlignment=Microsoft.UI.Xaml.TextAlignment.Center;
      body.HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Center;
      column.Children.Add(body);
      var buttons=new Microsoft.UI.Xaml.Controls.StackPanel { Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=12,HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Center,Margin=new(0,4,0,0) };
      foreach(var action in actions) buttons.Children.Add(action);
      column.Children.Add(buttons);
      // The heading and the line are joined into one name, so the panel is read as a single
      // sentence.
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(column,title+". "+line);
      return column;
   }

   // The picture path, worded for where it's offered.
   Microsoft.UI.Xaml.Controls.Button ChoosePicture()
      => Small(CalneTo.Core.Protect.CardWords.ChoosePicture,false,() => _ = ChoosePictureAsync());

   // The Sleep surface's own small buttons, named once each.
   static Microsoft.UI.Xaml.Controls.Button Small(string text,bool primary,System.Action action) {
      // Primary marks the way out of a camera problem; the picture button is always the secondary
      // one.
      var button=primary ? CalneTo.App.SleepMode.SleepKit.Primary(text,action) : CalneTo.App.SleepMode.SleepKit.Secondary(text,action);
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button,text);
      return button;
   }
   // A quiet row of white over the always-dark scanner well: a leading icon and an extra-bold
   // Nunito label, sat on a translucent pill so it reads as a control against any camera image.
   // The camera menu and the choose-picture chip both ride it.
   static Microsoft.UI.Xaml.Controls.Button Chrome(string glyph,string text,System.Action action) {
      var row=new Microsoft.UI.Xaml.Controls.StackPanel { Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=6 };
      var icon=CalneTo.App.SleepMode.SleepKit.Glyph(glyph,12,new Microsoft.UI.Xaml.Media.SolidColorBrush(White));
      icon.VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center;
      row.Children.Add(icon);
      // The brush given is replaced on the next lines with white, because the pill always sits on
      // the dark well.
      var label=CalneTo.App.Shell.Kit.Nunito(text,12,Microsoft.UI.Text.FontWeights.ExtraBold,"SXTextBrush",false);
      label.Foreground=new Microsoft.UI.Xaml.Media.SolidColorBrush(White);
      label.VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center;
      row.Children.Add(label);
      var button=new Microsoft.UI.Xaml.Controls.Button
      {
         Style=(Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
         Content=row,
         Height=32,Padding=new(12,0,12,0),CornerRadius=new(16),
         Background=new Microsoft.UI.Xaml.Media.SolidColorBrush(CardArt.Hex(0xFFFFFF,0x29)),
      };
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button,text);
      // Click only invokes the action; the camera menu passes an empty action and relies on the
      // button's Flyout to open.
      button.Click+=(_,_) => action();
      return button;
   }

   Microsoft.UI.Xaml.FrameworkElement CameraMenu() {
      var menu=new Microsoft.UI.Xaml.Controls.MenuFlyout();
      foreach(var camera in _cameras) {
         // The check mark follows the id of the camera in use; with none chosen, no item is
         // checked.
         var item=new Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem { Text=camera.Name,IsChecked=camera.Id==_camera?.Id };
         // Each item's handler keeps its own camera, because a C# foreach variable is new for each
         // pass.
         item.Click+=(_,_) => _ = UseCameraAsync(camera);
         menu.Items.Add(item);
      }
      var picker=Chrome(CameraGlyph,_camera?.Name??CalneTo.Core.Protect.CardWords.Camera,() => { });
      picker.Flyout=menu;
      picker.HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Left;
      picker.VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Top;
      // The menu is disabled while a start is pending; UseCameraAsync would ignore the choice then
      // anyway.
      picker.IsEnabled=!_starting;
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(picker,CalneTo.Core.Protect.CardWords.ChooseCamera+", "+(_camera?.Name??CalneTo.Core.Protect.CardWords.Camera));
      return picker;
   }

   // Reticle corners drawn around where the card should sit, coloured by the scan's state.
   Microsoft.UI.Xaml.FrameworkElement Corners(CalneTo.Core.Protect.ScanKind kind) {
      // Green on a match, coral on a failure or a picture with no code, yellow while hinting
      // or too dark, white otherwise.
      var color=kind switch { CalneTo.Core.Protect.ScanKind.Matched=>0x7DB82Fu,CalneTo.Core.Protect.ScanKind.Wrong or CalneTo.Core.Protect.ScanKind.PictureNone=>0xFF5A5Fu,CalneTo.Core.Protect.ScanKind.Hint or CalneTo.Core.Protect.ScanKind.Dark=>0xFFC53Du,_=>0xFFFFFFu };
      // The square is 62% of the box height, up to 220: a box of height 300 gives 186, with arms
      // of 33.48 and corners curving over 12.
      var length=System.Math.Min(_height*0.62,220);
      var arm=length*0.18;
      double curve=12;
      var geometry=new Microsoft.UI.Xaml.Media.PathGeometry();
      // Each tuple is a corner of the square and the directions its arms run inward: the top-left
      // corner at 0,0 runs right and down.
      foreach(var (x,y,dirX,dirY) in new[] { (0.0,0.0,1.0,1.0),(length,0.0,-1.0,1.0),(0.0,length,1.0,-1.0),(length,length,-1.0,-1.0) }) {
         // Each corner is one open figure: a straight run along the vertical arm, a quadratic bend
         // through the corner point, then the horizontal arm.
         var figure=new Microsoft.UI.Xaml.Media.PathFigure { StartPoint=new Windows.Foundation.Point(x,y+dirY*arm),IsClosed=false,IsFilled=false };
         figure.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point=new Windows.Foundation.Point(x,y+dirY*curve) });
         figure.Segments.Add(new Microsoft.UI.Xaml.Media.QuadraticBezierSegment { Point1=new Windows.Foundation.Point(x,y),Point2=new Windows.Foundation.Point(x+dirX*curve,y) });
         figure.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point=new Windows.Foundation.Point(x+dirX*arm,y) });
         geometry.Figures.Add(figure);
      }
      var path=new Microsoft.UI.Xaml.Shapes.Path { Data=geometry };
      path.Stroke=new Microsoft.UI.Xaml.Media.SolidColorBrush(CardArt.Hex(color));
      path.StrokeThickness=5;
      path.StrokeStartLineCap=Microsoft.UI.Xaml.Media.PenLineCap.Round;
      path.StrokeEndLineCap=Microsoft.UI.Xaml.Media.PenLineCap.Round;
      path.StrokeLineJoin=Microsoft.UI.Xaml.Media.PenLineJoin.Round;
      path.Width=length;path.Height=length;
      path.HorizontalAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Center;
      path.VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center;
      // The reticle lets clicks pass through to the chrome buttons under it in the same overlay.
      path.IsHitTestVisible=false;
      // The status line already speaks what the corners show, so the picture is decoration
      // to the reader rather than content it would announce.
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(path,Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
      return path;
   }
}
