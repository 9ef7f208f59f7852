/*
 * Builds a fixed-size profile dialog in code and fills its images in after it opens. The
 * constructor assembles a cover banner, an identity block beside the avatar and a zoom button,
 * scrollable detail sections and a footer. Once the window opens, the avatar and cover download
 * and decode together under one linked cancellation source. Closing the window cancels that
 * source, detaches the image sources and disposes the bitmaps. The dialog result is true only from
 * the write button; the close button and Escape return false.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Automation;
using SkiaSharp;
using ApiProfileCover = BelvaRen.ProfileCover;

namespace BelvaRen;

internal sealed class ProfileWindow : Window
{
    /// <summary>
    /// Shared brushes used by every Panel and Group frame.
    /// </summary>
    private static readonly IBrush Paper = Ui.Brush("#fffdfd");
    private static readonly IBrush Edge = Ui.Brush("#b8a8c0");
    private readonly TormebexApi api;
    private readonly ProfileDetails profile;
    private readonly string nickname;
    /// <summary>
    /// Linked to the caller's token, so either the caller or this window closing stops pending
    /// downloads and decodes; it is disposed in Closed.
    /// </summary>
    private readonly CancellationTokenSource requests;
    private readonly Image portrait, cover;
    private readonly Canvas crop;
    private readonly Border banner;
    private readonly Button zoom;
    private readonly TextBlock feedback;
    /// <summary>
    /// Bitmaps this window owns: photo is the decoded avatar and backdrop the static cover. Both
    /// are disposed on close.
    /// </summary>
    private Bitmap? photo, backdrop;
    /// <summary>
    /// Set only for animated covers, and only when GifPlayback.Start returns an instance.
    /// </summary>
    private GifPlayback? animation;

    public ProfileWindow(
        TormebexApi api,
        string handle,
        ProfileDetails profile,
        CancellationToken token,
        bool canWrite)
    {
        portrait = new Image { Stretch = Stretch.UniformToFill };
        // Fill is used because PositionCover sets an explicit width and height that already keep
        // the image's aspect ratio.
        cover = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        // Fixed 90-pixel strip whose clipping hides the part of the scaled cover that overflows
        // it.
        crop = new Canvas { ClipToBounds = true, Height = 90 };
        feedback = Ui.PixelText("", 11, false, Ui.Link);
        this.api = api;
        this.profile = profile;
        // A blank nickname falls back to the handle, and the result is used in both window titles.
        nickname = string.IsNullOrWhiteSpace(profile.Nickname) ? handle : profile.Nickname;
        requests = CancellationTokenSource.CreateLinkedTokenSource(token);
        RequestedThemeVariant = ThemeVariant.Light;
        crop.Children.Add(cover);
        crop.SizeChanged += (_, _) => PositionCover();
        banner = Panel(crop);
        // Starts visible only for unrestricted profiles with a non-blank cover URL. LoadCover
        // relies on this flag as its guard before it dereferences the cover.
        banner.IsVisible = !profile.Restricted &&
            !string.IsNullOrWhiteSpace(profile.Appearance?.Cover?.Url);
        // Placeholder avatar that stays in place unless LoadPortrait decodes a real photo.
        portrait.Source = RosterIcons.Get("birthday-avatar-90");
        Border picture = Panel(portrait, new Thickness(1)); picture.Width = picture.Height = 90;
        picture.HorizontalAlignment = HorizontalAlignment.Center;
        zoom = new Button {
            Content = Ui.Row(RosterIcons.Picture("birthday-lupa", 9),
                Ui.PixelText("Увеличить фото", 10, false, Ui.Link)),
            Padding = new Thickness(2, 0), MinHeight = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), IsVisible = false,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        DeskChrome.ButtonSurface(zoom, true);
        AutomationProperties.SetName(zoom, "Увеличить фото");
        zoom.Click += async (_, _) => await ShowPhoto();
        // The star column holds the identity group, and the 108-wide column fits the 90-pixel
        // picture with the zoom link under it.
        Grid head = new() { ColumnDefinitions = new ColumnDefinitions("*,108"), ColumnSpacing = 7, MinHeight = 114 };
        Ui.Add(head, Identity(handle), 0, 0);
        StackPanel column = new() { Spacing = 3 }; column.Children.Add(picture); column.Children.Add(zoom);
        Ui.Add(head, column, 0, 1);
        Grid summary = new() { RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 5 };
        Ui.Add(summary, banner, 0, 0);
        Ui.Add(summary, head, 1, 0);
        Ui.Add(summary, Sections(), 2, 0);
        Grid body = new() { Margin = new Thickness(7, 4, 7, 5), RowDefinitions = new RowDefinitions("*,Auto,32"), RowSpacing = 5 };
        feedback.IsVisible = false;
        Ui.Add(body, summary, 0, 0); Ui.Add(body, feedback, 1, 0);
        // Writing is offered only when the profile allows messages and the caller also permits it.
        Ui.Add(body, Footer(handle, profile.CanMessage && canWrite), 2, 0);
        DeskChrome.ApplyDialog(this, "Анкета — " + nickname, 484, 528, body,
            RosterIcons.Picture("profile", 16), resizable: false);
        // Loading waits for Opened, and both loads share the token read here, so one cancellation
        // stops them together.
        Opened += async (_, _) =>
        {
            CancellationToken token = requests.Token;
            await Task.WhenAll(LoadPortrait(token), LoadCover(token));
        };
        // Cancels first so in-flight loads see cancellation and discard what they decode. Sources
        // are cleared before their bitmaps are disposed.
        Closed += (_, _) => {
            requests.Cancel(); requests.Dispose();
            portrait.Source = null; animation?.Dispose(); cover.Source = null;
            photo?.Dispose(); backdrop?.Dispose();
        };
        KeyDown += (_, args) => { if (args.Key == Key.Escape) Close(false); };
    }

    private Border Identity(string handle)
    {
        StackPanel text = new() { Spacing = 4, Margin = new Thickness(8, 3, 4, 3) };
        text.Children.Add(Field("Аккаунт", "@" + handle, Ui.Link));
        text.Children.Add(Field("Имя", nickname));
        // The state row appears only when presence is visible and Online has a value. It is green
        // when online and muted otherwise.
        if (profile.Presence is { Visible: true, Online: { } onlineState })
            text.Children.Add(Field("Состояние", onlineState ? "Онлайн" : "Не в сети",
                onlineState ? new SolidColorBrush(Color.Parse("#147312")) : Ui.Muted, true));
        if (!string.IsNullOrWhiteSpace(profile.Status))
            text.Children.Add(Field("Статус", profile.Status!));
        // Restricted profiles get an explanatory note here, and Sections adds nothing for them.
        if (profile.Restricted)
        {
            TextBlock note = Note("Подробности доступны подписчикам.");
            text.Children.Add(note);
        }
        return Group("Профиль", text);
    }

    private Control Sections()
    {
        StackPanel stack = new() { Spacing = 6 };
        // For restricted profiles the scroll viewer wraps an empty stack.
        if (!profile.Restricted)
        {
            if (!string.IsNullOrWhiteSpace(profile.Bio)) stack.Children.Add(Group("О себе", Note(profile.Bio!)));
            if (profile.Interests is { Length: > 0 })
                stack.Children.Add(Group("Интересы", Note(string.Join(" · ", profile.Interests))));
            if (profile.Favorites is { } favorites)
            {
                StackPanel rows = new() { Margin = new Thickness(7, 4) };
                // Only non-blank favourites become rows, and the group is added only if at least
                // one row exists.
                foreach ((string labelText, string? value) in new[] {
                    ("Музыка", favorites.Music), ("Кино", favorites.Films),
                    ("Сериалы", favorites.Shows), ("Книги", favorites.Books),
                    ("Цитаты", favorites.Quotes), ("Игры", favorites.Games) })
                    if (!string.IsNullOrWhiteSpace(value)) rows.Children.Add(Field(labelText, value));
                if (rows.Children.Count > 0) stack.Children.Add(Group("Избранное", rows));
            }
            WrapPanel links = new() { Margin = new Thickness(7, 3), ItemSpacing = 12 };
            foreach (string raw in profile.Links ?? [])
                if (Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri)
                    && uri.Scheme is "http" or "https" && uri.UserInfo.Length == 0)
                {
                    TextBlock text = Ui.PixelText(uri.PathAndQuery == "/"
                        ? uri.Host : uri.Host + uri.PathAndQuery, 11, false, Ui.Link);
                    text.TextDecorations = TextDecorations.Underline;
                    text.TextTrimming = TextTrimming.CharacterEllipsis; text.MaxWidth = 260;
                    Button link = new() { Content = text, Padding = new Thickness(0, 1),
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                        Cursor = new Cursor(StandardCursorType.Hand) };
                    DeskChrome.ButtonSurface(link, true); AutomationProperties.SetName(link, raw);
                    ToolTip.SetTip(link, raw);
                    link.Click += async (_, _) => await Launch(uri); links.Children.Add(link);
                }
            if (links.Children.Count > 0) stack.Children.Add(Group("Ссылки", links));
        }
        return new ScrollViewer { Content = stack,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }

    private Control Footer(string handle, bool canWrite)
    {
        Grid root = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        Button write = RosterIcons.DialogAction("Написать", 98);
        // A true dialog result tells the caller to start writing to this profile.
        write.IsEnabled = canWrite; write.Click += (_, _) => Close(true);
        Button open = RosterIcons.DialogAction("Открыть на сайте", 127);
        open.Click += async (_, _) => await Launch(api.ProfileLink(handle));
        Button close = RosterIcons.DialogAction("Закрыть", 76);
        close.IsCancel = true; close.Click += (_, _) => Close(false);
        Ui.Add(root, write, 0, 0); Ui.Add(root, Ui.Row(open, close), 0, 2); return root;
    }

    private async Task LoadPortrait(CancellationToken token)
    {
        byte[] bytes = await ReadArt(profile.AvatarUrl, token);
        // An empty array means the download failed or returned nothing, so the placeholder stays.
        if (bytes.Length == 0 || token.IsCancellationRequested) return;
        Bitmap? loaded = await Decode(bytes, 384, token);
        // Cancellation arrives when the window closes. A bitmap decoded after that is disposed
        // here because nothing else would own it.
        if (token.IsCancellationRequested) { loaded?.Dispose(); return; }
        if (loaded is null) return;
        photo = loaded;
        // The zoom button becomes visible only once a real photo exists.
        portrait.Source = photo; zoom.IsVisible = true;
    }

    private async Task LoadCover(CancellationToken token)
    {
        if (!banner.IsVisible) return;
        // Non-null is guaranteed because banner visibility required a cover URL.
        ApiProfileCover art = profile.Appearance!.Cover!;
        byte[] bytes = await ReadArt(art.Url, token);
        if (token.IsCancellationRequested) return;
        // An animated cover first tries GIF playback. If that yields nothing, or the cover is not
        // animated, the bytes are decoded as a still image capped at 940 pixels.
        if (art.Animated) animation = GifPlayback.Start(cover, bytes);
        if (animation is null && bytes.Length > 0)
        {
            Bitmap? loaded = await Decode(bytes, 940, token);
            if (token.IsCancellationRequested) { loaded?.Dispose(); return; }
            backdrop = loaded; cover.Source = backdrop;
        }
        // The banner is hidden again when neither animation nor still image could be shown.
        banner.IsVisible = cover.Source is not null;
        PositionCover();
    }

    /// <summary>
    /// Turns the listed download failures, including cancellation, into an empty array, which
    /// callers treat as no image.
    /// </summary>
    private async Task<byte[]> ReadArt(string url, CancellationToken token)
    {
        try
        {
            return await api.ProfileArt(url, token);
        }
        catch (Exception caught) when (caught is ApiError or HttpRequestException or
            IOException or OperationCanceledException)
        {
            return [];
        }
    }

    /// <summary>
    /// Reads only the header through SKCodec to learn the dimensions, then decodes from a fresh
    /// stream. An unrecognised format gives null. Example: with maxEdge 384, a 1200×800 image is
    /// wider and decodes to width 384, while a 300×500 image is taller and decodes to height 384.
    /// </summary>
    private static async Task<Bitmap?> Decode(byte[] bytes, int maxEdge, CancellationToken token)
    {
        try
        {
            return await Task.Run(() =>
            {
                using MemoryStream stream = new(bytes, writable: false);
                using SKCodec codec = SKCodec.Create(stream);
                if (codec is null) return null;
                SKImageInfo info = codec.Info;
                token.ThrowIfCancellationRequested();
                using MemoryStream decodeStream = new(bytes, writable: false);
                return Math.Max(info.Width, info.Height) <= maxEdge
                    ? new Bitmap(decodeStream)
                    : info.Width >= info.Height
                        ? Bitmap.DecodeToWidth(decodeStream, maxEdge, BitmapInterpolationMode.HighQuality)
                        : Bitmap.DecodeToHeight(decodeStream, maxEdge, BitmapInterpolationMode.HighQuality);
            }, token);
        }
        catch (Exception caught) when (caught is ArgumentException or InvalidOperationException or
            IOException or OperationCanceledException)
        {
            // Decode failures and cancellation both yield null, so callers keep what they already
            // show.
            return null;
        }
    }

    /// <summary>
    /// Scales the cover to fill the crop, centres it horizontally and places it vertically by
    /// CoverPosition percent. Example: crop 400×90 and source 940×300 give factor max(0.4255, 0.3),
    /// so the cover is about 400×127.7. The default offset 50 puts its top at about -18.8.
    /// </summary>
    private void PositionCover()
    {
        // Runs before layout and before any image exists, so zero sizes are skipped instead of
        // dividing by them.
        if (cover.Source is not { } source || crop.Bounds.Width <= 0 ||
            source.Size.Width <= 0 || source.Size.Height <= 0) return;
        double factor = Math.Max(crop.Bounds.Width / source.Size.Width,
            crop.Bounds.Height / source.Size.Height);
        cover.Width = source.Size.Width * factor;
        cover.Height = source.Size.Height * factor;
        Canvas.SetLeft(cover, (crop.Bounds.Width - cover.Width) / 2);
        // A missing position defaults to centred. The value is clamped so 0 aligns the top edge
        // and 100 the bottom edge.
        int offset = Math.Clamp(profile.Appearance?.CoverPosition ?? 50, 0, 100);
        Canvas.SetTop(cover, (crop.Bounds.Height - cover.Height) * offset / 100);
    }

    private async Task ShowPhoto()
    {
        // Only reachable once a photo has loaded, because the zoom button stays hidden until then.
        if (photo is null) return;
        Window dialog = new();
        Border picture = Panel(new Image { Source = photo, Stretch = Stretch.Uniform }, new Thickness(8));
        DeskChrome.ApplyDialog(dialog, nickname, 370, 396, picture,
            RosterIcons.Picture("profile", 16), resizable: false);
        dialog.KeyDown += (_, args) => { if (args.Key == Key.Escape) dialog.Close(); };
        // Modal over the profile window. The photo bitmap stays owned by this window and is not
        // disposed with the dialog.
        await dialog.ShowDialog(this);
    }

    private async Task Launch(Uri uri)
    {
        // A false result or one of the listed exceptions falls through to the inline error text.
        try { if (await Launcher.LaunchUriAsync(uri)) return; }
        catch (Exception caught) when (caught is InvalidOperationException or
            Win32Exception or IOException) { }
        feedback.Text = "Не удалось открыть браузер."; feedback.IsVisible = true;
    }

    /// <summary>
    /// Caption in a fixed 77-pixel muted column, with the value wrapping in the remaining space.
    /// </summary>
    private static Grid Field(string caption, string value, IBrush? ink = null, bool bold = false)
    {
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("77,*"), ColumnSpacing = 8 };
        Ui.Add(row, Ui.PixelText(caption, 11, false, Ui.Muted), 0, 0);
        TextBlock text = Ui.PixelText(value, 11, bold, ink); text.TextWrapping = TextWrapping.Wrap;
        Ui.Add(row, text, 0, 1); return row;
    }

    private static TextBlock Note(string value)
    {
        TextBlock text = Ui.PixelText(value, 12, false, null);
        text.Margin = new Thickness(7, 5); text.TextWrapping = TextWrapping.Wrap; return text;
    }

    /// <summary>
    /// Titled header strip with a bottom rule, stacked above the body inside a standard Panel
    /// frame.
    /// </summary>
    private static Border Group(string title, Control body)
    {
        TextBlock label = Ui.PixelText(title, 11, true, Ui.Brush("#583356"));
        label.VerticalAlignment = VerticalAlignment.Center;
        Border header = new() { Height = 20, Padding = new Thickness(7, 0), BorderBrush = Edge,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = DeskChrome.Enamel("#fcf8ff", "#f1e9f7", "#e0d2ea"), Child = label };
        StackPanel stack = new(); stack.Children.Add(header); stack.Children.Add(body); return Panel(stack);
    }

    /// <summary>
    /// Common frame: paper background, 1-pixel edge border and clipping of its content.
    /// </summary>
    private static Border Panel(Control child, Thickness? padding = null) => new() {
        Child = child, Padding = padding ?? new Thickness(0), Background = Paper,
        BorderBrush = Edge, BorderThickness = new Thickness(1), ClipToBounds = true };
}
