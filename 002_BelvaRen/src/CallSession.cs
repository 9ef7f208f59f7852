/*
 * Runs one call on the desktop: the constructor builds the call strip, the notice and the video
 * card, and Start rings until the call is accepted. Update then joins the media through the api
 * and starts a NativeCallMedia worker. The worker reports back in text lines through OnMedia,
 * which handles connection, microphone, quality and speaker messages itself and passes the rest
 * first to ShareStatus and then to VideoStatus. Once media is ready, a DispatcherTimer polls the
 * worker's three frame slots and moves bitmaps into the camera preview, the remote view, the
 * enlarged viewer and the screen-share preview. Close tears everything down exactly once, cancels
 * the linked token and signals the end unless the remote side already ended the call. The flags
 * closed, ready, joining and connecting are shared by all these paths and keep steps from running
 * twice or after teardown.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Diagnostics;
using System.Text.Json;
namespace BelvaRen;

// One call card, its media process, local video and signaling stay together.
sealed partial class CallSession
{
    private readonly TormebexApi api;
    private readonly CancellationToken token;
    /// <summary>
    /// Linked to the caller's token in the constructor and cancelled and disposed in Close, so
    /// pending api calls for this session stop while the outer token stays usable for SignalEnd.
    /// </summary>
    private readonly CancellationTokenSource stop;
    private readonly Func<DesktopSound, bool> sound;
    private readonly Action<bool> tray;
    private readonly LocalStore store;
    private readonly Account self;
    private readonly Func<Account, string> memberName;
    private readonly Func<Account, Control> memberAvatar;
    /// <summary>
    /// Keyed by account id, with the avatar tile and display name of each member; built from the
    /// participants with duplicate ids removed, and extended later by ReadNewMembers.
    /// </summary>
    private readonly Dictionary<string, (Border Tile, string Name)> members;
    /// <summary>
    /// Ordinal sets of peer ids that currently send a screen or camera track; they are filled from
    /// "video track" messages and emptied by StopSharingUi.
    /// </summary>
    private readonly HashSet<string> screenSenders = new(StringComparer.Ordinal), cameraSenders = new(StringComparer.Ordinal);
    private readonly Button accept, end, decline, answerLink, declineLink, cancelLink;
    /// <summary>
    /// These fields, and the panels and grid below, are assigned in the constructor or in
    /// BuildVideo, which the constructor calls, so they are set before any handler can run.
    /// </summary>
    Button shareButton, cameraControl, settings, enlarge;
    private readonly ToggleButton mic, speaker;
    CheckBox listenShare;
    /// <summary>
    /// Exists only while the enlarged viewer is open; the viewer's Closed handler sets it back to
    /// null.
    /// </summary>
    CheckBox? viewerSound;
    private readonly StackPanel audio;
    StackPanel cameraControls;
    Border remotePanel, selfPanel;
    Grid mediaDock;
    private readonly TextBlock localVideoTitle = Ui.PixelText("Моя камера", 11, true);
    private readonly Image remoteImage = new() { Stretch = Stretch.Uniform }, previewImage = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock remoteHint = VideoHint("Ожидание видео"), previewHint = VideoHint("Камера выключена");
    private readonly TextBlock remoteName = Ui.PixelText("Собеседник", 11, true);
    TextBlock? viewerHint, viewerTitle;
    private readonly List<CameraDevice> cameras = [];
    private readonly UniformGrid people = new() { Columns = 4, ColumnSpacing = 4, RowSpacing = 4 };
    private readonly TextBlock participantCount = Ui.PixelText("", 11, true);
    private readonly TextBlock status = Ui.PixelText("", 11), invitation = Ui.PixelText("", 11, true), time = Ui.PixelText("", 11), quality = Ui.PixelText("", 11);
    private readonly CallVolume volume = new();
    /// <summary>
    /// ring repeats the ring sound every 4 seconds until StopRinging; clock refreshes the call time
    /// each second after the first "ready".
    /// </summary>
    private readonly DispatcherTimer ring = new() { Interval = TimeSpan.FromSeconds(4) }, clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch elapsed = new();
    /// <summary>
    /// Stays -1 until the first JoinCall succeeds; Update compares it with the state's KeyIndex to
    /// decide whether to join again.
    /// </summary>
    private int mediaKeyIndex = -1;
    /// <summary>
    /// closed is set once by Close; connecting guards ConnectMedia and joining guards the accept
    /// path in Update; ready is true from a worker's "ready" until the next join; sharePending
    /// covers the time between a share request and the worker's answer.
    /// </summary>
    NativeCallMedia? media; CallState state; bool closed, heardRing, connecting, joining, ready, readingMembers, sharing, sharePending, selectedScreen, listenToShare = true;
    /// <summary>
    /// The card is wanted for group calls, accepted video calls, an own share in progress or
    /// pending, or any peer screen track; ShareStatus compares this value before and after a
    /// message to decide whether to raise LayoutChanged.
    /// </summary>
    public bool ShowVideo => state.Group || ShowCameras || sharing || sharePending || screenSenders.Count != 0;
    internal bool IsSharing => sharing;
    internal bool ShowsSharedScreen { get; private set; }
    public Control Video { get; private set; }
    internal bool HasRemoteVideo => remoteBitmap is not null;
    internal bool HasPreview => previewBitmap is not null;
    /// <summary>
    /// Null until BuildVideo; VideoReady, VideoStatus and StopVideoFrames return early while it is
    /// null.
    /// </summary>
    DispatcherTimer? videoTimer;
    /// <summary>
    /// These bitmaps belong to this class: ReadVideoFrames disposes each one it replaces, and
    /// StopVideoFrames disposes whatever is left.
    /// </summary>
    WriteableBitmap? remoteBitmap, previewBitmap, shareBitmap;
    Window? enlarged, shareDialog, cameraDialog;
    Image? enlargedImage;
    /// <summary>
    /// A null selectedPeer means automatic choice; selectedScreen tells whether the pinned peer is
    /// viewed by screen or by camera.
    /// </summary>
    string? cameraId, selectedPeer;
    /// <summary>
    /// cameraRequested records what the user asked for, before the worker confirms it; camerasKnown
    /// becomes true on "cameras done".
    /// </summary>
    bool cameraRequested, camerasKnown;

    private void SetShareButton(string text)
    {
        // The DialogAction content is a Grid of TextBlocks, so every label in it is rewritten, and
        // the automation name is changed too so assistive tools read the same text.
        if (shareButton.Content is Grid grid) foreach (var label in grid.Children.OfType<TextBlock>()) label.Text = text;
        AutomationProperties.SetName(shareButton, text);
    }

    private void ShareClick()
    {
        // While a share runs or waits for a screen choice the same button stops it; otherwise it
        // opens the chooser, whose task is not awaited.
        if (sharing || sharePending) { PauseShare(); return; }
        ChooseShare();
    }

    private async Task ChooseShare()
    {
        // Returns when media is not ready, a chooser is already open, or the strip is not hosted
        // in a Window that could own the dialog.
        if (!ready || media is null || shareDialog is not null
            || TopLevel.GetTopLevel(Strip) is not Window owner) return;
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var audio = DeskChrome.Check("Передавать системный звук");
        // System audio can only be chosen on Windows 10 build 19041 or later, and the hint text
        // changes to match.
        audio.IsEnabled = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0);
        var hint = Ui.PixelText(audio.IsEnabled
            ? "В следующем окне выберите окно или экран. Из системного звука исключён Tormebex."
            : "В следующем окне выберите окно или экран. Для звука нужна Windows 10 версии 2004 или новее.", 11);
        hint.TextWrapping = TextWrapping.Wrap;
        // The dialog result holds the choice: 2 shares with audio and 1 without, while Cancel or
        // closing the window gives the default 0.
        var choose = VideoButton("Выбрать экран…", () => window.Close(audio.IsChecked == true ? 2 : 1), 128);
        var cancel = VideoButton("Отмена", () => window.Close(), 80);
        var buttons = Ui.Row(choose, cancel);
        buttons.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        var content = new StackPanel { Margin = new Avalonia.Thickness(8), Spacing = 7 };
        content.Children.Add(hint);
        content.Children.Add(audio);
        content.Children.Add(buttons);
        Ui.Apply(window, "Демонстрация экрана", 335, 149);
        window.Content = DeskChrome.Frame(window, content, "Демонстрация экрана");
        // Kept while the dialog is open so StopVideo can close it and a second ChooseShare
        // returns; the finally clears it even if ShowDialog throws.
        shareDialog = window;
        int choice;
        try { choice = await window.ShowDialog<int>(owner); }
        finally { shareDialog = null; }
        // State is checked again after the await because the call may have closed or reconnected
        // meanwhile; the worker needs the owner window's native handle for its screen picker.
        if (closed || !ready || choice == 0 || owner.TryGetPlatformHandle() is not { Handle: var handle }) return;
        BeginShare(handle, choice == 2);
    }

    internal void BeginShare(nint owner, bool audio, bool fixture = false)
    {
        // Ignored after close, before ready, without a worker, with a zero owner handle, or while
        // a share is active or pending.
        if (closed || !ready || media is null || owner == 0 || sharing || sharePending) return;
        // sharePending is set before StartShare so the button turns into a cancel button and the
        // self panel appears while the worker's picker is open; the real result arrives later as
        // "share on" or "share off".
        sharePending = true;
        SetShareButton("Отмена");
        previewHint.Text = "Выбор экрана…";
        RefreshMediaLayout();
        LayoutChanged?.Invoke();
        media.StartShare(owner, audio, fixture);
    }

    public void PauseShare()
    {
        if (!sharing && !sharePending) return;
        // Ask media for an orderly stop, but remove the action at once.
        media?.StopShare();
        // The button stays disabled until "share off" enables it again according to ready.
        shareButton.IsEnabled = false;
    }

    /// <summary>
    /// Returns true when the message concerns screen sharing or track announcements, so OnMedia
    /// does not pass it on to VideoStatus.
    /// </summary>
    private bool ShareStatus(string message)
    {
        var wasVisible = ShowVideo;
        switch (message)
        {
            case "share on":
                sharing = true;
                sharePending = false;
                SetShareButton("Стоп");
                previewHint.Text = "Демонстрация экрана";
                break;
            case "share off":
                sharing = sharePending = false;
                shareButton.IsEnabled = ready;
                SetShareButton("Экран…");
                previewHint.Text = "Камера выключена";
                break;
            // The audio messages only change a tooltip or the status, so they return before the
            // layout refresh.
            case "share audio on": ToolTip.SetTip(shareButton, "Остановить показ со звуком"); return true;
            case "share audio unavailable": SetStatus("Экран без системного звука"); return true;
            case "share unavailable": SetStatus("Не удалось начать демонстрацию"); return true;
            default:
                if (!message.StartsWith("video track ", StringComparison.Ordinal)) return false;
                // A track message has five fields, for example "video track <id> screen on" gives
                // fields[2] as the sender id, fields[3] as the kind and fields[4] as the state.
                var fields = message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A malformed track message is consumed without any change, so it never reaches
                // VideoStatus; the id must be a hyphenated GUID in "D" format.
                if (fields.Length != 5 || !Guid.TryParseExact(fields[2], "D", out _)) return true;
                // Any kind other than "screen" is counted as a camera track, and any state other
                // than "on" is treated as off.
                var senders = fields[3] == "screen" ? screenSenders : cameraSenders;
                if (fields[4] == "on") senders.Add(fields[2]);
                else
                {
                    senders.Remove(fields[2]);
                    // ShowsSharedScreen is cleared only when no peer is left sending a screen.
                    if (screenSenders.Count == 0) ShowsSharedScreen = false;
                    // When the ended track is the one the user pinned, viewing goes back to
                    // automatic choice.
                    if (selectedPeer == fields[2] && selectedScreen == (fields[3] == "screen"))
                    {
                        selectedPeer = null;
                        selectedScreen = false;
                        media?.ViewPeer(null, false);
                    }
                }
                break;
        }
        // The card may appear while the sender is still choosing a screen.
        RefreshMediaLayout();
        if (ShowVideo != wasVisible) LayoutChanged?.Invoke();
        return true;
    }

    private void StopSharingUi()
    {
        // Resets share state and both sender sets when the frames stop; the share button stays
        // disabled until the next "ready" enables it.
        sharing = sharePending = ShowsSharedScreen = false;
        screenSenders.Clear();
        cameraSenders.Clear();
        shareButton.IsEnabled = false;
        SetShareButton("Экран…");
        // After close the card is going away, so no layout refresh or LayoutChanged is raised.
        if (!closed)
        {
            RefreshMediaLayout();
            LayoutChanged?.Invoke();
        }
    }

    static TextBlock VideoHint(string text) => new()
    {
        Text = text,
        FontFamily = Ui.Font,
        FontSize = 11,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        Foreground = Brushes.Gainsboro
    };

    private void BuildVideo()
    {
        // Camera and enlarge actions start disabled; VideoReady and ReadVideoFrames enable them
        // once the worker and remote frames exist.
        cameraControl = VideoButton("Включить камеру", CameraToggle, 114);
        settings = VideoButton("Настройки…", () => CameraSettings(), 89);
        enlarge = VideoButton("Увеличить", ShowEnlarged, 84);
        Button choose = RosterIcons.DialogAction("Выбрать…", 77);
        choose.Click += (_, _) => ChoosePeer(choose);
        settings.IsEnabled = enlarge.IsEnabled = cameraControl.IsEnabled = false;
        if (!state.Group)
        {
            // In a one-to-one call the remote title takes the name of the first member other than
            // self, in dictionary order.
            var first = members.Where(x => x.Key != self.Id).Select(x => x.Value.Name).FirstOrDefault();
            if (first is not null) remoteName.Text = first;
        }
        listenShare = ShareSoundCheck();
        // Rows are roster, remote panel and self panel; the roster is shown only in group calls,
        // and RefreshMediaLayout collapses the other two rows to zero height when their panels are
        // hidden.
        mediaDock = new Grid { RowDefinitions = new RowDefinitions("Auto,*,*"), RowSpacing = 4 };
        var roster = new StackPanel { Spacing = 5 };
        roster.Children.Add(participantCount);
        roster.Children.Add(people);
        var rosterWell = Ui.Well(roster, Ui.Brush("#fffaff"), 4);
        rosterWell.IsVisible = state.Group;
        // Keeps the enlarged viewer's title in step with remoteName for as long as the viewer
        // exists.
        remoteName.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty && viewerTitle is not null) viewerTitle.Text = remoteName.Text;
        };
        cameraControls = Ui.Row(cameraControl, settings);
        remotePanel = VideoPanel(remoteName, remoteImage, remoteHint,
            Ui.Row(choose, enlarge, listenShare));
        selfPanel = VideoPanel(localVideoTitle, previewImage, previewHint,
            cameraControls);
        Ui.Add(mediaDock, rosterWell, 0, 0);
        Ui.Add(mediaDock, remotePanel, 1, 0);
        Ui.Add(mediaDock, selfPanel, 2, 0);
        Video = Ui.Well(mediaDock, Ui.Brush("#efe8f6"), 4);
        // 66 ms gives about 15 frame reads a second; the timer is created here but only started by
        // VideoReady.
        videoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
        videoTimer.Tick += (_, _) => ReadVideoFrames();
        RefreshMediaLayout();
    }

    /// <summary>
    /// Works out panel visibility from the current flags. For example, in an audio-only call where
    /// one peer shares a screen, ShowCameras is false and screenSenders has one entry, so the
    /// remote row gets a star height, the self row gets 0, and the volume slider shrinks to 48.
    /// </summary>
    private void RefreshMediaLayout()
    {
        var sharingNow = sharing || sharePending;
        remotePanel.IsVisible = ShowCameras || screenSenders.Count != 0;
        selfPanel.IsVisible = ShowCameras || sharingNow;
        mediaDock.RowDefinitions[1].Height = remotePanel.IsVisible
            ? GridLength.Star : new GridLength(0);
        mediaDock.RowDefinitions[2].Height = selfPanel.IsVisible
            ? GridLength.Star : new GridLength(0);
        listenShare.IsVisible = screenSenders.Count != 0;
        if (viewerSound is not null) viewerSound.IsVisible = listenShare.IsVisible;
        volume.Width = ShowVideo ? 48 : 60;
        cameraControls.IsVisible = ShowCameras;
        localVideoTitle.Text = sharingNow ? "Мой экран" : "Моя камера";
        // The hint is reset only when neither a share nor a camera request is active, so the
        // "connecting camera" text stays during a request.
        if (!sharingNow && !cameraRequested) previewHint.Text = "Камера выключена";
        // The self panel shows the share bitmap while sharing and the camera preview otherwise;
        // the hint covers the surface while no bitmap is set.
        previewImage.Source = sharingNow ? shareBitmap : previewBitmap;
        previewHint.IsVisible = previewImage.Source is null;
    }

    static Border VideoPanel(TextBlock label, Image image, TextBlock hint, Control buttons)
    {
        label.Margin = new Avalonia.Thickness(4, 0);
        label.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        // The image and hint share one grid cell, so the hint is drawn over the dark surface while
        // no frame is present.
        var surface = new Grid { Background = Ui.Brush("#282630"), ClipToBounds = true };
        surface.Children.Add(image);
        surface.Children.Add(hint);
        // A 20-pixel label row, the stretching video surface, and a 26-pixel button row.
        var panel = new Grid { RowDefinitions = new RowDefinitions("20,*,26"), RowSpacing = 2 };
        Ui.Add(panel, label, 0);
        Ui.Add(panel, surface, 1);
        Ui.Add(panel, buttons, 2);
        return Ui.Well(panel, Ui.Brush("#faf6fc"), 3);
    }

    private static Button VideoButton(string text, Action action, int width)
    {
        var button = RosterIcons.DialogAction(text, width);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Runs on every "ready"; StopVideoFrames stops the timer before each new worker, so this setup
    /// runs once per worker: it clears the camera list, enumerates cameras for video calls, and
    /// resends the pinned peer, the share-sound choice and any camera request.
    /// </summary>
    private void VideoReady()
    {
        if (videoTimer is null || media is null) return;
        if (!videoTimer.IsEnabled)
        {
            cameras.Clear();
            camerasKnown = false;
            if (state.Video) media.EnumerateCameras();
            media.ViewPeer(selectedPeer, selectedScreen);
            media.ListenToShare(listenToShare);
            // A reconnect or a call already announced as video does not wait for a click.
            if (cameraRequested && cameraId is not null) media.Camera(cameraId);
            videoTimer.Start();
        }
        settings.IsEnabled = cameraControl.IsEnabled = true;
    }

    private bool VideoStatus(string message)
    {
        // Returns false before BuildVideo has run, and also for messages it does not know, so
        // OnMedia can treat them as unhandled.
        if (videoTimer is null) return false;
        switch (message)
        {
            case "camera list": cameras.Clear(); camerasKnown = false; break;
            case "cameras done": camerasKnown = true; break;
            // The label changes only if the camera is still wanted; if the user paused it
            // meanwhile, the coming "camera off" resets the button.
            case "camera on": if (cameraRequested) SetCameraButton("Выключить"); break;
            case "camera off": SetCameraButton("Включить камеру"); previewHint.Text = "Камера выключена"; break;
            case "camera unavailable":
                cameraRequested = false;
                SetCameraButton("Включить камеру");
                previewHint.Text = "Камера недоступна";
                break;
            default:
                if (message.StartsWith("camera device ", StringComparison.Ordinal))
                {
                    // The "camera device " prefix is 14 characters and the rest is id, tab, name;
                    // for example "camera device abc\tFront" adds id "abc" named "Front", and an
                    // entry with an empty name is dropped.
                    var fields = message[14..].Split('\t', 2);
                    if (fields.Length == 2 && fields[1].Length > 0) cameras.Add(new(fields[0], fields[1]));
                    break;
                }
                if (message.StartsWith("video peer ", StringComparison.Ordinal))
                {
                    // The "video peer " prefix is 11 characters, followed by an id and an optional
                    // kind; an id missing from members keeps the current title.
                    var fields = message[11..].Split(' ', 2);
                    ShowsSharedScreen = fields.Length == 2 && fields[1] == "screen";
                    if (members.TryGetValue(fields[0], out var found))
                        remoteName.Text = ShowsSharedScreen ? found.Name + " · Экран" : found.Name;
                    break;
                }
                return false;
        }
        return true;
    }

    private void SetCameraButton(string label)
    {
        if (cameraControl.Content is Grid grid) foreach (var text in grid.Children.OfType<TextBlock>()) text.Text = label;
        AutomationProperties.SetName(cameraControl, label);
        // Enabled again only when media is ready; RequestCamera and PauseCamera disable the button
        // until the worker answers.
        cameraControl.IsEnabled = ready;
    }

    private void CameraToggle()
    {
        if (media is null) return;
        // The button describes the next click, not the camera's last sure state.
        if (cameraRequested) { PauseCamera(); return; }
        // With no device chosen yet, the first click opens the camera settings instead.
        if (cameraId is not null) { RequestCamera(cameraId); return; }
        CameraSettings();
    }

    private void RequestCamera(string id)
    {
        if (media is null) return;
        cameraRequested = true;
        cameraId = id;
        // The button stays disabled until "camera on" or "camera unavailable" arrives through
        // VideoStatus.
        cameraControl.IsEnabled = false;
        previewHint.Text = "Подключение камеры…";
        media.Camera(id);
    }

    public void PauseCamera()
    {
        if (!cameraRequested) return;
        cameraRequested = false;
        cameraControl.IsEnabled = false;
        media?.Camera(null);
    }

    /// <summary>
    /// Asks for a fresh camera list and waits up to 20 × 50 ms, one second, for "cameras done",
    /// then shows whatever list it has; the captured worker makes the dialog return if a reconnect
    /// replaced it during the wait.
    /// </summary>
    private async Task CameraSettings()
    {
        if (!ready || media is null || TopLevel.GetTopLevel(Video) is not Window owner) return;
        var current = media;
        current.EnumerateCameras();
        // Cleared after the request so an earlier "cameras done" cannot end this wait.
        camerasKnown = false;
        settings.IsEnabled = false;
        try
        {
            for (var i = 0; !camerasKnown && !closed && i < 20; i++) await Task.Delay(50);
            if (closed || media != current || !owner.IsVisible) return;
            var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
            var prompt = Ui.PixelText(cameras.Count == 0 ? "Windows не нашла доступных камер." : "Камера", 12);
            var choices = new ComboBox { ItemsSource = cameras.ToArray(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Background = Ui.Paper, Foreground = Ui.Ink, BorderBrush = Ui.Edge };
            AutomationProperties.SetName(choices, "Устройство камеры");
            // Preselects the camera in use, or else the first one; it stays null when the list is
            // empty.
            choices.SelectedItem = cameras.Find(device => device.Id == cameraId) ?? cameras.FirstOrDefault();
            var start = RosterIcons.DialogAction("Включить", 92);
            start.IsEnabled = cameras.Count != 0;
            // The dialog returns the chosen device id; Cancel or closing the window returns null
            // and nothing is requested.
            start.Click += (_, _) => { if (choices.SelectedItem is CameraDevice device) window.Close(device.Id); };
            var close = RosterIcons.DialogAction("Отмена", 82);
            close.Click += (_, _) => window.Close();
            var buttons = Ui.Row(start, close);
            buttons.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            var panel = new StackPanel { Margin = new Avalonia.Thickness(8), Spacing = 7 };
            panel.Children.Add(prompt);
            panel.Children.Add(choices);
            panel.Children.Add(buttons);
            choices.IsVisible = cameras.Count != 0;
            Ui.Apply(window, "Настройка камеры", 310, 142);
            window.Content = DeskChrome.Frame(window, panel, "Настройка камеры");
            cameraDialog = window;
            var requested = await window.ShowDialog<string?>(owner);
            if (!closed && requested is not null) RequestCamera(requested);
        }
        finally
        {
            cameraDialog = null;
            // The finally also runs on the early returns, so the settings button is never left
            // disabled while media is ready.
            if (!closed) settings.IsEnabled = ready;
        }
    }

    private void ChoosePeer(Control anchor)
    {
        // The menu always offers automatic choice, then one entry per track of every other known
        // member in state.People order, so a member sending both a screen and a camera gets two
        // entries.
        var items = new List<Control>
        {
            DeskMenu.Item("Автовыбор", null, () => { selectedPeer = null; selectedScreen = false; media?.ViewPeer(null, false); })
        };
        foreach (var id in state.People.Where(id => id != self.Id && members.ContainsKey(id)))
        {
            if (screenSenders.Contains(id))
                items.Add(DeskMenu.Item(members[id].Name + " · Экран", null,
                    () => SelectPeer(id, true)));
            if (cameraSenders.Contains(id))
                items.Add(DeskMenu.Item(members[id].Name + " · Камера", null,
                    () => SelectPeer(id, false)));
        }
        DeskMenu.Show(anchor, items.ToArray());
    }

    private void SelectPeer(string id, bool screen = false)
    {
        selectedPeer = id;
        selectedScreen = screen;
        // members[id] needs the id to be present, and both callers check ContainsKey first; the
        // title changes at once, before the worker confirms with "video peer".
        remoteName.Text = screen ? members[id].Name + " · Экран" : members[id].Name;
        media?.ViewPeer(id, screen);
    }

    private void ReadVideoFrames()
    {
        // Slot 0 is the camera preview, slot 1 the remote view and slot 2 the own screen share;
        // when Read returns true it may have replaced the bitmap through the ref.
        var frames = media?.Frames;
        if (frames is null) return;
        var window = enlarged;
        // Frames are skipped while no enlarged viewer is open and the main window is minimised or
        // missing.
        if (window is null && (TopLevel.GetTopLevel(Video) is not Window owner || owner.WindowState == WindowState.Minimized)) return;
        var oldPreview = previewBitmap;
        if (frames.Read(0, ref previewBitmap))
        {
            // Camera frames are still read during a share but not shown, so the self panel keeps
            // showing the screen.
            if (!sharing && !sharePending)
            {
                previewImage.Source = previewBitmap;
                previewImage.InvalidateVisual();
                previewHint.IsVisible = previewBitmap is null;
            }
            // The old bitmap is disposed only when Read put in a different object; a bitmap reused
            // in place is still on screen.
            if (!ReferenceEquals(oldPreview, previewBitmap)) oldPreview?.Dispose();
        }
        var oldRemote = remoteBitmap;
        if (frames.Read(1, ref remoteBitmap))
        {
            remoteImage.Source = remoteBitmap;
            remoteImage.InvalidateVisual();
            remoteHint.IsVisible = remoteBitmap is null;
            enlarge.IsEnabled = remoteBitmap is not null;
            // With no remote frame and no screen sender left, the shared-screen flag is cleared.
            if (remoteBitmap is null && screenSenders.Count == 0)
                ShowsSharedScreen = false;
            if (enlargedImage is not null)
            {
                enlargedImage.Source = remoteBitmap;
                enlargedImage.InvalidateVisual();
                if (viewerHint is not null) viewerHint.IsVisible = remoteBitmap is null;
            }
            if (!ReferenceEquals(oldRemote, remoteBitmap)) oldRemote?.Dispose();
        }
        var oldShare = shareBitmap;
        if (frames.Read(2, ref shareBitmap))
        {
            if (sharing || sharePending)
            {
                previewImage.Source = shareBitmap;
                previewImage.InvalidateVisual();
                previewHint.IsVisible = shareBitmap is null;
            }
            if (!ReferenceEquals(oldShare, shareBitmap)) oldShare?.Dispose();
        }
    }

    private CheckBox ShareSoundCheck()
    {
        // Both the card and the viewer create a box from this method, and they share
        // listenToShare; the equality guard stops the loop when setting the other box fires its
        // own handler.
        var check = DeskChrome.Check("Звук показа", listenToShare);
        ToolTip.SetTip(check, "Включить или выключить звук демонстрации");
        check.IsCheckedChanged += (_, _) =>
        {
            var enabled = check.IsChecked == true;
            if (enabled == listenToShare) return;
            listenToShare = enabled;
            listenShare.IsChecked = enabled;
            if (viewerSound is not null) viewerSound.IsChecked = enabled;
            media?.ListenToShare(enabled);
        };
        return check;
    }

    private void ShowEnlarged()
    {
        // Only one viewer exists at a time; another click brings it to the front.
        if (enlarged is not null) { enlarged.Activate(); return; }
        if (remoteBitmap is null || TopLevel.GetTopLevel(Video) is not Window owner) return;
        var window = new Window();
        enlarged = window;
        enlargedImage = new Image { Source = remoteBitmap, Stretch = Stretch.Uniform };
        viewerHint = VideoHint("Ожидание видео");
        viewerHint.IsVisible = false;
        viewerTitle = Ui.PixelText(remoteName.Text ?? "Видео", 11, true);
        viewerTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        viewerTitle.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        viewerSound = ShareSoundCheck();
        viewerSound.IsVisible = screenSenders.Count != 0;
        var fullScreen = RosterIcons.EnamelButton("Во весь экран", 113);
        var close = VideoButton("Закрыть", window.Close, 78);
        ToolTip.SetTip(fullScreen, "Полноэкранный режим (F11)");
        fullScreen.Click += (_, _) => ToggleFullScreen();
        // F11 toggles full screen, and Escape first leaves full screen and then closes the window;
        // other keys are left unhandled.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.F11) ToggleFullScreen();
            else if (e.Key == Avalonia.Input.Key.Escape && window.WindowState == WindowState.FullScreen) ToggleFullScreen();
            else if (e.Key == Avalonia.Input.Key.Escape) window.Close();
            else return;
            e.Handled = true;
        };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        Ui.Add(header, viewerTitle, 0);
        Ui.Add(header, viewerSound, 0, 1);
        var buttons = Ui.Row(fullScreen, close);
        buttons.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 6, Margin = new Avalonia.Thickness(7) };
        Ui.Add(panel, header, 0);
        var surface = Ui.Well(new Grid { Background = Ui.Brush("#201c27"), ClipToBounds = true, Children = { enlargedImage, viewerHint } }, null, 1);
        Ui.Add(panel, surface, 1);
        Ui.Add(panel, buttons, 2);
        Ui.Apply(window, "Просмотр видео", 700, 510);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.MinWidth = 400;
        window.MinHeight = 280;
        window.Background = Brushes.Transparent;
        window.Content = DeskChrome.Frame(window, panel, window.Title, true, true,
            null, false, true);
        // Clearing these references stops ReadVideoFrames from feeding the closed viewer and lets
        // the next click build a new one.
        window.Closed += (_, _) =>
        {
            enlargedImage = null;
            viewerHint = viewerTitle = null;
            viewerSound = null;
            enlarged = null;
        };
        window.Show(owner);

        void ToggleFullScreen()
        {
            var full = window.WindowState != WindowState.FullScreen;
            window.WindowState = full ? WindowState.FullScreen : WindowState.Normal;
            var text = full ? "Обычный размер" : "Во весь экран";
            if (fullScreen.Content is Grid grid) foreach (var label in grid.Children.OfType<TextBlock>()) label.Text = text;
            AutomationProperties.SetName(fullScreen, text);
        }
    }

    private void StopVideoFrames()
    {
        // Used before every new worker and during teardown; it does nothing before BuildVideo.
        if (videoTimer is null) return;
        videoTimer.Stop();
        if (enlargedImage is not null) enlargedImage.Source = null;
        if (viewerHint is not null) viewerHint.IsVisible = true;
        // Sources are cleared before the bitmaps are disposed, so no control is left pointing at a
        // disposed bitmap.
        previewImage.Source = remoteImage.Source = null;
        previewHint.IsVisible = remoteHint.IsVisible = true;
        previewBitmap?.Dispose();
        remoteBitmap?.Dispose();
        shareBitmap?.Dispose();
        previewBitmap = remoteBitmap = null;
        shareBitmap = null;
        StopSharingUi();
        settings.IsEnabled = cameraControl.IsEnabled = enlarge.IsEnabled = false;
    }

    private void StopVideo()
    {
        StopVideoFrames();
        // Open dialogs and the viewer close together with the frames, so none of them outlives the
        // call.
        shareDialog?.Close();
        cameraDialog?.Close();
        enlarged?.Close();
    }

    public string CallId => state.Id;
    public string ConversationId => state.Conversation;
    /// <summary>
    /// Cameras belong to video calls that are not incoming calls still waiting for an answer.
    /// </summary>
    bool ShowCameras => state.Video && (!state.Incoming || state.Accepted);

    public Control Strip { get; }
    public Control Notice { get; }
    public event Action? LayoutChanged;
    public event Action? Ended;

    public CallSession(CallState state, TormebexApi api,
        CancellationToken token, Account self,
        IReadOnlyList<Account> participants, Func<Account, string> name, Func<Account, Control> avatar,
        LocalStore store, Func<DesktopSound, bool> sound, Action<bool> tray)
    {
        // Members and the roster are built before the buttons, and BuildVideo runs last because it
        // needs the strip's controls; ringing waits for Start.
        this.state = state;
        this.api = api;
        this.token = token;
        this.self = self;
        this.memberName = name;
        this.memberAvatar = avatar;
        this.store = store;
        this.sound = sound;
        this.tray = tray;
        stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // DistinctBy keeps the first account for each id, so ToDictionary does not throw on
        // duplicates.
        members = participants.DistinctBy(p => p.Id).ToDictionary(p => p.Id, PersonTile);
        RefreshPeople();
        accept = ActionButton("Принять", "call-accept", () => _ = Accept(), 79);
        decline = ActionButton("Отклонить", "call-end", () => Close(), 93);
        end = ActionButton("Завершить", "call-end", () => Close(), 93);
        answerLink = CallLink("Ответить", () => _ = Accept());
        declineLink = CallLink("Отклонить", () => Close());
        cancelLink = CallLink("Прервать", () => Close());
        // An incoming call that is not answered yet shows accept and decline; any other call shows
        // end and cancel.
        accept.IsVisible = answerLink.IsVisible = declineLink.IsVisible = state.Incoming && !state.Accepted;
        decline.IsVisible = accept.IsVisible;
        end.IsVisible = cancelLink.IsVisible = !accept.IsVisible;
        invitation.Foreground = Ui.Brush("#27643e");
        SetStatus(state.Incoming ? state.Video ? "Входящий видеозвонок" : "Входящий звонок" : "Ожидание ответа…");
        var called = Ui.PixelText($"{(state.Video ? "Видеозвонок" : "Звонок")} · {DateTime.Now:HH:mm}", 11, true);
        called.Foreground = Ui.Brush("#27643e");
        var text = new StackPanel { Background = Ui.Paper, Margin = new Avalonia.Thickness(4, 1, 1, 1) };
        text.Children.Add(called);
        text.Children.Add(invitation);
        text.Children.Add(Ui.Row(answerLink, declineLink, cancelLink));
        Notice = text;
        var headset = RosterIcons.Picture("call-headset", 23);
        headset.Margin = new Avalonia.Thickness(0, 0, 4, 0);
        var main = Ui.Row(headset, accept, decline, end);
        main.Spacing = 3;
        mic = RosterIcons.AudioToggle("Микрофон", "voice-mic", muted => media?.Mic(!muted));
        // A checked speaker toggle means muted and sends volume 0; otherwise the slider value is
        // sent.
        speaker = RosterIcons.AudioToggle("Динамики", "voice-speaker", muted => media?.Volume(muted ? 0 : (int)volume.Value));
        // Slider changes reach the worker only while the speakers are not muted.
        volume.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) { if (speaker.IsChecked != true) media?.Volume((int)volume.Value); } };
        volume.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        AutomationProperties.SetName(volume, "Громкость разговора");
        ToolTip.SetTip(volume, "Громкость разговора");
        audio = Ui.Row(mic, speaker, volume);
        audio.Spacing = 5;
        clock.Tick += (_, _) => time.Text = elapsed.Elapsed.ToString(@"hh\:mm\:ss");
        shareButton = VideoButton("Экран…", ShareClick, 65);
        shareButton.IsEnabled = false;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.VerticalAlignment = time.VerticalAlignment = quality.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // This local grid holds the strip's controls and hides the ready field only inside the
        // constructor.
        var ready = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"), ColumnSpacing = 3, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Height = 31 };
        Ui.Add(ready, main, 0);
        Ui.Add(ready, status, 0, 1);
        Ui.Add(ready, time, 0, 2);
        Ui.Add(ready, quality, 0, 3);
        Ui.Add(ready, shareButton, 0, 4);
        Ui.Add(ready, audio, 0, 5);
        Strip = Ui.Well(ready, Ui.Brush("#f8f4fb"), 4);
        BuildVideo();
        ring.Tick += (_, _) => PlayRing();
    }

    public void Start()
    {
        // Ringing while incoming.
        if (state.Accepted) Update(state);
        else { PlayRing(); ring.Start(); }
    }

    private static Button CallLink(string label, Action action)
    {
        var button = Ui.Button(label, action);
        AutomationProperties.SetName(button, label);
        var text = Ui.PixelText(label, 11);
        text.TextDecorations = Avalonia.Media.TextDecorations.Underline;
        text.Foreground = Ui.Link;
        button.Content = text;
        button.Height = 17;
        RosterIcons.UseCallSurface(button);
        return button;
    }

    private static Button ActionButton(string label, string icon, Action callback, int width)
    {
        var button = RosterIcons.DialogAction(label, width);
        if (button.Content is Grid grid)
        {
            foreach (var text in grid.Children.OfType<TextBlock>()) text.Margin = new Avalonia.Thickness(12, 0, 0, 0);
            var picture = RosterIcons.Picture(icon, 13);
            picture.IsHitTestVisible = false;
            picture.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            picture.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            picture.Margin = new Avalonia.Thickness(7, 0, 0, 0);
            grid.Children.Add(picture);
        }
        RosterIcons.UseCallSurface(button);
        button.Click += (_, _) => callback();
        return button;
    }

    private void RefreshPeople()
    {
        // Tiles are reused across rebuilds, so each one is first removed from its old StackPanel;
        // an Avalonia control can have only one parent.
        foreach (var old in people.Children.OfType<Border>())
            if (old.Child is Button { Content: StackPanel tile }) tile.Children.Clear();
        people.Children.Clear();
        var ids = state.People.Distinct().ToArray();
        // Between 1 and 4 columns; for example 6 people give 4 columns and 2 rows.
        people.Columns = Math.Clamp(ids.Length, 1, 4);
        participantCount.Text = $"Участники ({ids.Length})";
        // Ordering by the comparison puts self last, because false sorts before true.
        foreach (var id in ids.OrderBy(id => id == self.Id))
        {
            // An id without a loaded account gets a placeholder tile with a generic name until
            // ReadNewMembers fills it.
            var member = members.TryGetValue(id, out var found) ? found : PersonTile(new(id, "", "Участник", ""));
            var label = Ui.PixelText(id == self.Id ? member.Name + " (вы)" : member.Name, 10.67, true);
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            member.Tile.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            var content = new StackPanel { Spacing = 3, Margin = new Avalonia.Thickness(2), Children = { member.Tile, label } };
            var button = new Button
            {
                Content = content,
                Padding = new Avalonia.Thickness(0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };
            RosterIcons.UseCallSurface(button);
            AutomationProperties.SetName(button, "Участник " + member.Name);
            ToolTip.SetTip(button, label.Text);
            button.Click += (_, _) =>
            {
                // A click pins that member only when there is something to view, and it prefers
                // their screen over their camera.
                if (id != self.Id && members.ContainsKey(id) && (ShowCameras || screenSenders.Contains(id)))
                    SelectPeer(id, screenSenders.Contains(id));
            };
            people.Children.Add(Ui.Well(button, Ui.Brush("#f9f5fc"), 1));
        }
    }

    private (Border Tile, string Name) PersonTile(Account person)
    {
        var tile = new Border
        {
            Width = 42,
            Height = 42,
            BorderThickness = new Avalonia.Thickness(2),
            BorderBrush = Ui.Edge,
            ClipToBounds = true,
            Child = new Viewbox { Child = memberAvatar(person) }
        };
        var label = memberName(person);
        ToolTip.SetTip(tile, label);
        return (tile, label);
    }

    // A late participant arrives over an established connection.
    private async Task ReadNewMembers()
    {
        // Skips one-to-one calls, a load already running, and the case where every id is already
        // known; failures accepted by CallFailure are dropped, and the next Update retries.
        if (!state.Group || readingMembers || state.People.All(members.ContainsKey)) return;
        readingMembers = true;
        try
        {
            var loaded = await api.CallMembers(state.Conversation, stop.Token);
            if (closed) return;
            foreach (var member in loaded)
                if (!members.ContainsKey(member.Id)) members.Add(member.Id, PersonTile(member));
            RefreshPeople();
        }
        catch (Exception ex) when (DirectoryWindow.CallFailure(ex)) { }
        finally { readingMembers = false; }
    }

    // The tooltip exposes a long name that the grid cannot hold at once.
    private void SetStatus(string text)
    {
        status.Text = text;
        ToolTip.SetTip(status, text);
        // The notice shows the same text as the strip.
        invitation.Text = text;
    }

    /// <summary>
    /// The sound is always played first, and heardRing stays true once any ring reported success,
    /// so StopRinging knows to stop the system sound.
    /// </summary>
    private void PlayRing() => heardRing =
        sound(state.Incoming ? DesktopSound.Incoming : DesktopSound.Ringback) || heardRing;

    private void StopRinging()
    {
        ring.Stop();
        if (heardRing) MessageAudio.StopWindowsSound();
        heardRing = false;
    }


    private async Task Accept()
    {
        // A disabled accept button marks an accept already in flight.
        if (closed || !accept.IsEnabled) return;
        answerLink.IsEnabled = accept.IsEnabled = false;
        StopRinging();
        SetStatus("Устанавливается соединение…");
        try { Update(await api.AcceptCall(state.Id, stop.Token)); }
        catch (Exception ex) when (DirectoryWindow.CallFailure(ex))
        {
            // When Update has already started joining through another state update, the failure is
            // ignored; otherwise the buttons and ringing come back.
            if (closed || joining) return;
            SetStatus(Ui.Error(ex));
            answerLink.IsEnabled = accept.IsEnabled = true;
            PlayRing();
            ring.Start();
        }
    }

    public void Update(CallState next)
    {
        // States for other calls and any state after close are ignored.
        if (closed || state.Id != next.Id) return;
        var people = !state.People.SequenceEqual(next.People);
        state = next;
        if (people)
        {
            RefreshPeople();
            if (selectedPeer is not null && !state.People.Contains(selectedPeer))
            {
                selectedPeer = null;
                remoteName.Text = "Собеседник";
                media?.ViewPeer(null, false);
            }
        }
        if (state.Group) _ = ReadNewMembers();
        if (!next.Accepted) return;
        if (joining)
        {
            // Once joined, only a new key index triggers a rejoin; for example, mediaKeyIndex 3
            // and next.KeyIndex 4 call ConnectMedia again, which returns at once if a join is
            // still in progress.
            if (mediaKeyIndex >= 0 && mediaKeyIndex != next.KeyIndex) _ = ConnectMedia();
            return;
        }
        joining = true;
        StopRinging();
        answerLink.IsVisible = declineLink.IsVisible = accept.IsVisible = decline.IsVisible = false;
        end.IsVisible = cancelLink.IsVisible = true;
        SetStatus("Устанавливается соединение…");
        RefreshMediaLayout();
        LayoutChanged?.Invoke();
        _ = ConnectMedia();
    }

    /// <summary>
    /// Joins the call's media: the site hands out the access, the worker is started with it and
    /// reports through OnMedia until it completes. A new key index joins again and replaces the
    /// worker, which re-enumerates its devices on the next "ready".
    /// </summary>
    private async Task ConnectMedia()
    {
        // The connecting flag covers only the JoinCall request and the worker's creation, not the
        // wait for the worker to finish.
        if (closed || connecting) return;
        connecting = true;
        NativeCallMedia current;
        try
        {
            // New access is fetched before the old worker is closed, so the running call continues
            // until the new access is in hand; after that the old worker, its frames and ready are
            // reset.
            var access = await api.JoinCall(state.Id, stop.Token);
            if (closed) return;
            media?.Close();
            StopVideoFrames();
            ready = false;
            mediaKeyIndex = access.KeyIndex;
            media = current = new NativeCallMedia(access, true, mic.IsChecked != true, OnMedia);
        }
        catch (Exception error) when (DirectoryWindow.CallFailure(error) || error is InvalidOperationException
            or System.ComponentModel.Win32Exception or ObjectDisposedException)
        {
            if (!closed) SetStatus("Не удалось подключить звук");
            return;
        }
        finally { connecting = false; }
        // Waits until the worker finishes, and clears media only if no newer worker has replaced
        // it meanwhile.
        await current.Completion;
        if (ReferenceEquals(media, current)) { media = null; ready = false; }
    }

    private void OnMedia(string message)
    {
        if (closed) return;
        switch (message)
        {
            case "ready":
                ready = true;
                SetStatus("Разговор");
                invitation.Text = "Соединение установлено";
                audio.IsEnabled = true; cancelLink.IsVisible = false;
                // Each new worker gets the current speaker mute and volume.
                media?.Volume(speaker.IsChecked == true ? 0 : (int)volume.Value);
                shareButton.IsEnabled = true;
                VideoReady();
                // Call time starts at the first "ready" only, so reconnects keep counting.
                if (!elapsed.IsRunning) { elapsed.Start(); clock.Start(); time.Text = "00:00:00"; }
                break;
            case "reconnecting": SetStatus("Переподключение…"); break;
            case "failed": SetStatus("Ошибка медиасоединения"); break;
            case "disconnected":
                // A "disconnected" after the call was up calls Close without the remote flag, so
                // the end is still signalled; before ready it only reports the failure.
                if (ready) Close();      // remote hang-up
                else SetStatus("Не удалось подключить звук"); break;
            case "mic on": mic.IsChecked = false; break;
            case "mic off": mic.IsChecked = true; break;
            case "mic unavailable":
                mic.IsChecked = true; ToolTip.SetTip(mic, "Микрофон недоступен"); break;
            default:
                if (message.StartsWith("quality ", StringComparison.Ordinal))
                {
                    (quality.Text, var label, var color) = message[8..] switch
                    {
                        "excellent" => ("▂▅▇", "Отличная связь", "#297149"),
                        "good" => ("▂▅", "Хорошая связь", "#297149"),
                        "poor" => ("▂", "Слабая связь", "#9a5a20"),
                        _ => ("×", "Связь потеряна", "#9c3547")
                    };
                    quality.Foreground = Ui.Brush(color);
                    ToolTip.SetTip(quality, label);
                }
                // A bare "speakers" clears every highlight; the ids that follow are highlighted,
                // and tray learns whether anyone is speaking.
                if (message == "speakers" || message.StartsWith("speakers ", StringComparison.Ordinal))
                {
                    var speaking = message.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToHashSet();
                    foreach (var (id, member) in members) member.Tile.BorderBrush = speaking.Contains(id) ? Ui.Brush("#208641") : Ui.Edge;
                    tray(speaking.Count > 0);
                }
                // Every other message also reaches the share and video handlers, and those that
                // both reject have no effect.
                if (!ShareStatus(message)) VideoStatus(message);
                break;
        }
    }

    public void Finish()
    {
        // Ends the session without signalling, for an end already announced by the other side.
        Close(true);
    }

    public void Close(bool remote = false)
    {
        // Close runs at most once; ringing, the clock, video, the worker and the linked token are
        // stopped in that order.
        if (closed) return;
        closed = true;
        StopRinging();
        clock.Stop();
        StopVideo();
        media?.Close();
        stop.Cancel(); stop.Dispose();
        // The hang-up sound plays only if the call got as far as joining.
        if (joining) sound(DesktopSound.Hangup);
        // The other member may already have ended the call.
        if (!remote && !token.IsCancellationRequested) _ = SignalEnd(api, state.Id, token);
        Ended?.Invoke();
    }

    static async Task SignalEnd(TormebexApi api, string id, CancellationToken token)
    {
        // Failures accepted by CallFailure, and disposal, are swallowed, because the session is
        // already gone.
        try { await api.EndCall(id, token, false); }
        catch (Exception ex) when (DirectoryWindow.CallFailure(ex) || ex is ObjectDisposedException) { }
    }

    private sealed record CameraDevice(string Id, string Name)
    {
        /// <summary>
        /// The camera ComboBox shows this text, so users see device names rather than ids.
        /// </summary>
        public override string ToString() => Name;
    }
}
