/*
 * Shows one attachment either as an image thumbnail that opens a zoomable viewer window, or as a
 * row with the file name, its size and save and cancel buttons. The thumbnail preview, the viewer
 * and the save each download through their own cancellation source linked to the session token, so
 * cancelling the session stops all of them. The `receiving` field marks a save in progress. It
 * blocks a second save, and while it is set the image context menu offers cancel instead of save.
 * The preview bitmap or animation is loaded when the card enters the visual tree and released when
 * it leaves.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BelvaRen;

/// <summary>A compact file opener below or inside a message.</summary>
sealed class AttachmentCard : Border
{
    readonly TormebexApi api;
    readonly MediaFile file;
    readonly CancellationToken session;
    readonly TextBlock state = Ui.PixelText("", 11, false, Ui.Muted);
    readonly TransferProgress progress = new() { Height = 13 };
    readonly Button download = RosterIcons.TransferAction("Сохранить как…", 103);
    readonly Button cancel = RosterIcons.TransferAction("Прервать", 78);
    /// <summary>
    /// Set only while Save runs and cleared in its finally block; IsReceiving and CancelTransfer
    /// depend on it.
    /// </summary>
    CancellationTokenSource? receiving;
    readonly Image thumbnail = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// Source for the current preview download; LoadPreview compares against it so a result that
    /// arrives after a detach or a newer load is dropped.
    /// </summary>
    CancellationTokenSource? previewRequest;
    /// <summary>
    /// Owned by the card and disposed on detach; at most one of this and the animation is in use.
    /// </summary>
    Bitmap? preview;
    GifPlayback? animation;

    public AttachmentCard(TormebexApi api, MediaFile file, CancellationToken session,
        Action? closePanel = null, bool compact = false)
    {
        this.api = api;
        this.file = file;
        this.session = session;

        // Images return here, so the file row and the download and cancel buttons never enter the
        // tree and their click handlers are not wired. Saving an image goes through the context
        // menu, and BuildThumbnail places the progress bar and state text under the tile.
        if (file.IsImage)
        {
            HorizontalAlignment = HorizontalAlignment.Left;
            Margin = new Thickness(0, 2, 0, 0);
            Child = BuildThumbnail(compact);
            return;
        }

        Margin = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(5, 5, 7, 5);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Background = Ui.Brush("#f1e9f6");
        BorderBrush = Ui.Edge;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(3);

        Image icon = new() { Source = RosterIcons.Get("transfer-file"), Width = 26,
            Height = 26, VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.None };
        TextBlock name = Ui.PixelText(FileName(file), 11, true);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(name, name.Text);
        TextBlock size = Ui.PixelText(FileSize(file.Size), 10, false, Ui.Muted);
        size.VerticalAlignment = VerticalAlignment.Center;
        Grid copy = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 5 };
        Ui.Add(copy, name, 0, 0);
        Ui.Add(copy, size, 0, 1);
        // The width matches the download button. Download and cancel share this one cell, and Save
        // toggles their visibility so only one is shown for a file row.
        Grid action = new() { Width = 103 };
        action.Children.Add(download);
        action.Children.Add(cancel);
        cancel.HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("26,*,Auto,Auto"),
            ColumnSpacing = 5
        };
        Ui.Add(row, icon, 0, 0);
        Ui.Add(row, Ui.Well(copy, null, 3), 0, 1);
        Ui.Add(row, action, 0, 2);
        if (closePanel is not null)
        {
            Button close = RosterIcons.Tool("Закрыть панель файла",
                "transfer-close", closePanel, false);
            close.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(row, close, 0, 3);
        }

        state.TextWrapping = TextWrapping.Wrap;
        // Progress, state and cancel stay hidden until Save starts a transfer.
        progress.IsVisible = state.IsVisible = cancel.IsVisible = false;
        StackPanel stack = new() { Spacing = 3 };
        stack.Children.Add(row);
        stack.Children.Add(progress);
        stack.Children.Add(state);
        Child = stack;
        // The returned task is discarded; Save catches its expected exceptions itself and reports
        // them through the state text.
        download.Click += (_, _) => _ = Save();
        cancel.Click += (_, _) => CancelTransfer();
    }

    Control BuildThumbnail(bool compact)
    {
        TextBlock prompt = Ui.PixelText("Открыть изображение", 10, color: Ui.Link);
        prompt.HorizontalAlignment = HorizontalAlignment.Center;
        prompt.VerticalAlignment = VerticalAlignment.Center;
        Grid tile = new() { Background = Ui.Paper };
        tile.Children.Add(prompt);
        tile.Children.Add(thumbnail);

        // Scales the tile down to fit a 220×128 box (194×94 when compact) and never enlarges it.
        // For a 1000×500 image, scale = min(1, 0.22, 0.256) = 0.22, giving 220×110. Math.Max keeps
        // each side at least 1 when a dimension is zero.
        void fit(double width, double height)
        {
            double scale = Math.Min(1.0, Math.Min(
                (compact ? 194.0 : 220.0) / width, (compact ? 94.0 : 128.0) / height));
            tile.Width = Math.Max(1, width * scale);
            tile.Height = Math.Max(1, height * scale);
        }
        // The first size comes from the dimensions stored on the file; LoadPreview calls fit again
        // with the decoded pixel size.
        fit(file.Width, file.Height);

        Button open = new()
        {
            Content = tile, Padding = new Thickness(0), MinWidth = 0, MinHeight = 0,
            BorderThickness = new Thickness(1), BorderBrush = Ui.Edge, Background = Ui.Paper,
            HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand)
        };
        DeskChrome.ButtonSurface(open);
        AutomationProperties.SetName(open, "Открыть изображение");
        ToolTip.SetTip(open, "Открыть изображение");
        open.Click += (_, _) => _ = ShowImage();
        open.ContextRequested += (_, args) =>
        {
            args.Handled = true;
            // The menu item is built on each request, so it reflects whether a save is running at
            // that moment.
            DeskMenu.ShowAtPointer(open, ImageAction(() => _ = Save()));
        };
        state.IsVisible = false;
        progress.IsVisible = false;

        // Each attach starts a fresh preview load; the detach handler cancels it and frees the
        // bitmap and animation so off-screen cards hold no image memory.
        AttachedToVisualTree += (_, _) => _ = LoadPreview(prompt, fit);
        DetachedFromVisualTree += (_, _) =>
        {
            previewRequest?.Cancel();
            previewRequest = null;
            thumbnail.Source = null;
            animation?.Dispose();
            animation = null;
            preview?.Dispose();
            preview = null;
        };

        StackPanel stack = new() { Spacing = 2 };
        stack.Children.Add(open);
        stack.Children.Add(progress);
        stack.Children.Add(state);
        return stack;
    }

    MenuItem ImageAction(Action save) =>
        IsReceiving
            ? DeskMenu.Item("Отменить скачивание", null, CancelTransfer, true)
            : DeskMenu.Item("Сохранить как…", "file", save, true);

    public bool IsReceiving => receiving is not null;

    public void CancelTransfer() => receiving?.Cancel();

    /// <summary>
    /// Builds a standalone underlined link for history lists; it needs no card instance and just
    /// calls the given action on click.
    /// </summary>
    public static Button HistoryLink(MediaFile file, Action open)
    {
        TextBlock label = Ui.PixelText(
            $"{FileName(file)} · {FileSize(file.Size)}", 11, color: Ui.Link);
        label.TextDecorations = TextDecorations.Underline;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        Button link = new()
        {
            Content = label, Padding = new Thickness(0), MinHeight = 0,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        DeskChrome.ButtonSurface(link);
        AutomationProperties.SetName(link, "Открыть вложение " + FileName(file));
        link.Click += (_, _) => open();
        return link;
    }

    /// <summary>
    /// Marks itself as the current request, downloads the bytes, then tries GIF playback first and
    /// otherwise decodes a still bitmap at most 420 pixels wide. If the card was detached or a
    /// newer load took over during the download, it returns without touching the thumbnail. Any
    /// listed error leaves the prompt text showing.
    /// </summary>
    async Task LoadPreview(TextBlock prompt, Action<double, double> fit)
    {
        prompt.IsVisible = true;
        using CancellationTokenSource request =
            CancellationTokenSource.CreateLinkedTokenSource(session);
        try
        {
            previewRequest = request;
            byte[] bytes = await api.Download(file.Id, request.Token);
            if (request.IsCancellationRequested || previewRequest != request) return;
            animation = GifPlayback.Start(thumbnail, bytes);
            if (animation is not null)
                fit(animation.Bitmap.PixelSize.Width, animation.Bitmap.PixelSize.Height);
            else
            {
                using MemoryStream stream = new(bytes, false);
                preview = Bitmap.DecodeToWidth(stream,
                    Math.Min(420, file.Width), BitmapInterpolationMode.HighQuality);
                fit(preview.PixelSize.Width, preview.PixelSize.Height);
                thumbnail.Source = preview;
            }
            prompt.IsVisible = false;
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiError or IOException
            or ArgumentException or InvalidOperationException or OperationCanceledException) { }
        finally { if (previewRequest == request) previewRequest = null; }
    }

    /// <summary>
    /// Opens a modal viewer and returns at once if the card's top level is not a Window. The local
    /// variables are shared by the closures below. A scale of 0 means no scale has been chosen yet,
    /// and origin is the image's top-left corner in viewport coordinates.
    /// </summary>
    async Task ShowImage()
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        using CancellationTokenSource request =
            CancellationTokenSource.CreateLinkedTokenSource(session);
        Bitmap? image = null;
        GifPlayback? playback = null;
        double scale = 0;
        Point origin = default;
        IPointer? drag = null;
        Point dragFrom = default;
        Point dragOrigin = default;

        Canvas viewport = new() { ClipToBounds = true, Background = Brushes.White };
        TextBlock detail = Ui.PixelText("Загрузка изображения…", 11, color: Ui.Muted);
        detail.HorizontalAlignment = HorizontalAlignment.Center;
        detail.VerticalAlignment = VerticalAlignment.Center;
        TextBlock statusLabel = Ui.PixelText("", 11, color: Ui.Ink);
        Border status = Ui.Well(statusLabel, Ui.Panel, 3);
        status.HorizontalAlignment = HorizontalAlignment.Left;
        status.VerticalAlignment = VerticalAlignment.Bottom;
        status.IsVisible = false;
        Image picture = new() { Stretch = Stretch.Uniform, IsHitTestVisible = false };
        viewport.Children.Add(picture);
        Window viewer = new();

        // Lays out the picture. The first call picks the smaller of fit-to-viewport and one image
        // pixel per device pixel, so small images are not enlarged. For an 800×600 viewport, a
        // 1600×1200 image and a render scaling of 1, that gives 0.5, which is 800×600 placed at
        // (0,0).
        void show()
        {
            // Runs before layout and before the image loads as well; the early return leaves the
            // call from SizeChanged or load to lay the picture out once both are ready.
            if (image is null || viewport.Bounds.Width <= 0 || viewport.Bounds.Height <= 0) return;
            if (scale == 0) scale = Math.Min(Fit(image.PixelSize),
                1.0 / viewer.RenderScaling);
            double width = image.PixelSize.Width * scale;
            double height = image.PixelSize.Height * scale;
            double horizontal = viewport.Bounds.Width - width;
            double vertical = viewport.Bounds.Height - height;
            // Small images are centered. Larger images keep an explicit pan range.
            origin = new Point(
                horizontal >= 0 ? horizontal / 2 : Math.Clamp(origin.X, horizontal, 0),
                vertical >= 0 ? vertical / 2 : Math.Clamp(origin.Y, vertical, 0));
            picture.Width = width;
            picture.Height = height;
            Canvas.SetLeft(picture, origin.X);
            Canvas.SetTop(picture, origin.Y);
        }
        double Fit(PixelSize pixels) => Math.Min(
            viewport.Bounds.Width / pixels.Width, viewport.Bounds.Height / pixels.Height);
        viewport.SizeChanged += (_, _) => show();
        // Each wheel step multiplies the scale by 1.2 per unit of delta. The result is clamped
        // between a quarter of the smaller of fit and 1:1, and eight times 1:1. The origin is
        // moved so the image point under the pointer stays put. With the pointer at (100,100),
        // origin (0,0) and scale 1 going to 1.2, the new origin is 100 − 100×1.2 = −20.
        viewport.PointerWheelChanged += (_, args) =>
        {
            if (image is null || scale == 0 || args.Delta.Y == 0) return;
            double fit = 1.0 / viewer.RenderScaling;
            double next = Math.Clamp(scale * Math.Pow(1.2, args.Delta.Y),
                Math.Min(Fit(image.PixelSize), fit) / 4, fit * 8);
            Point pointer = args.GetPosition(viewport);
            origin = pointer - (pointer - origin) * (next / scale);
            scale = next;
            show();
            args.Handled = true;
        };
        viewport.PointerPressed += (_, args) =>
        {
            // A drag starts only with the left button and only when the picture is larger than the
            // viewport in some direction. Capturing the pointer keeps moves outside the viewport
            // reaching these handlers.
            if (image is null ||
                !args.GetCurrentPoint(viewport).Properties.IsLeftButtonPressed ||
                picture.Width <= viewport.Bounds.Width &&
                picture.Height <= viewport.Bounds.Height) return;
            drag = args.Pointer;
            dragFrom = args.GetPosition(viewport);
            dragOrigin = origin;
            drag.Capture(viewport);
        };
        viewport.PointerMoved += (_, args) =>
        {
            if (drag != args.Pointer) return;
            // The offset is measured from where the drag began; show then clamps the result to the
            // pan range.
            origin = dragOrigin + (args.GetPosition(viewport) - dragFrom);
            show();
        };
        viewport.PointerReleased += (_, args) =>
        {
            // Releasing capture raises PointerCaptureLost, which clears drag, so moves after
            // release are ignored.
            if (drag == args.Pointer) args.Pointer.Capture(null);
        };
        viewport.PointerCaptureLost += (_, _) => drag = null;
        viewport.ContextRequested += (_, args) =>
        {
            args.Handled = true;
            DeskMenu.ShowAtPointer(viewport,
                ImageAction(() => _ = Save(viewer, text =>
                {
                    statusLabel.Text = text;
                    status.IsVisible = text.Length > 0;
                })));
        };
        Grid content = new();
        content.Children.Add(viewport);
        content.Children.Add(detail);
        content.Children.Add(status);
        viewer.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape) return;
            args.Handled = true;
            viewer.Close();
        };
        // Closing the window cancels a download that is still running.
        viewer.Closed += (_, _) => request.Cancel();
        Avalonia.Platform.Screen? screen =
            owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
        // Working-area sizes are in device pixels, so they are divided by the screen scaling to
        // get window units, with a 48-unit margin and a floor of 240×180. The window fits the
        // image plus 16 and 46 units of chrome. At scaling 2 with a 1920×1080 area and a 1000×800
        // image, the limits are 912×492 and the window is 516×446.
        double renderScale = screen?.Scaling ?? owner.RenderScaling;
        int availableWidth = Math.Max(
            240, (int)((screen?.WorkingArea.Width ?? 1100) / renderScale) - 48);
        int availableHeight = Math.Max(
            180, (int)((screen?.WorkingArea.Height ?? 800) / renderScale) - 48);
        int width = (int)Math.Clamp(file.Width / renderScale + 16,
            240, availableWidth);
        int height = (int)Math.Clamp(file.Height / renderScale + 46,
            180, availableHeight);
        Border body = Ui.Well(content);
        body.Margin = new Thickness(6);
        DeskChrome.ApplyDialog(viewer, FileName(file), width, height, body,
            DeskMenu.Icon("zoom"), false);

        // Runs once the window has opened. A cancelled download ends quietly, and other listed
        // errors replace the loading text with a failure message unless the window is already
        // closing.
        async Task load()
        {
            try
            {
                byte[] bytes = await api.Download(file.Id, request.Token);
                if (request.IsCancellationRequested) return;
                playback = GifPlayback.Start(picture, bytes);
                // The playback owns its bitmap, so image only borrows it here and the cleanup
                // below disposes only one of the two.
                if (playback is not null) image = playback.Bitmap;
                else
                {
                    using MemoryStream stream = new(bytes, false);
                    image = new Bitmap(stream);
                    picture.Source = image;
                }
                ToolTip.SetTip(viewport, "Колесо мыши — масштаб");
                detail.IsVisible = false;
                show();
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { }
            catch (Exception ex) when (ex is HttpRequestException or ApiError or IOException
                or ArgumentException or InvalidOperationException or OperationCanceledException)
            {
                if (!request.IsCancellationRequested)
                    detail.Text = "Изображение не удалось открыть.";
            }
        }
        viewer.Opened += (_, _) => _ = load();
        // The await lasts until the dialog closes. The finally block stops the download and
        // releases the image even if showing the dialog throws.
        try { await viewer.ShowDialog(owner); }
        finally
        {
            request.Cancel();
            picture.Source = null;
            if (playback is not null) playback.Dispose(); else image?.Dispose();
        }
    }

    void SetState(string text)
    {
        state.Text = text;
        state.IsVisible = true;
    }

    /// <summary>
    /// Returns at once when a save is running or the session has ended, and also when no storage
    /// provider is available. Setting receiving switches the image menu to cancel, and download is
    /// disabled until the finally block runs.
    /// </summary>
    async Task Save(TopLevel? owner = null, Action<string>? feedback = null)
    {
        if (receiving is not null || session.IsCancellationRequested) return;
        TopLevel? top = owner ?? TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is not { } provider) return;
        using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(session);
        receiving = request;
        download.IsEnabled = false;

        void setState(string text)
        {
            SetState(text);
            feedback?.Invoke(text);
        }

        async Task<byte[]> downloadFile()
        {
            progress.Set(0);
            progress.IsVisible = cancel.IsVisible = true;
            if (!file.IsImage) download.IsVisible = false;
            setState("Скачивание…");

            // Progress reports may arrive after a cancel or after a newer save has started; these
            // checks drop them. The fraction is received bytes over the file size, and it is
            // skipped when the size is unknown (0).
            Progress<long> transferred = new(received =>
            {
                if (receiving != request || request.IsCancellationRequested) return;
                if (file.Size > 0) progress.Set((double)received / file.Size);
            });
            return await api.Download(file.Id, request.Token, transferred);
        }

        try
        {
            string suggested = FileName(file);
            byte[]? data = null;
            // An image whose name has no extension is downloaded before the picker opens, so its
            // bytes can supply a suggested extension; other files are downloaded only after a
            // target is chosen.
            if (file.IsImage && Path.GetExtension(suggested).Length == 0)
            {
                data = await downloadFile();
                suggested += ImageExtension(data);
            }
            IStorageFile? target = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = file.IsImage ? "Сохранить изображение" : "Сохранить файл",
                SuggestedFileName = suggested,
                ShowOverwritePrompt = true
            });
            try
            {
                // Cancelling the picker or the transfer clears the progress and the viewer
                // overlay, and only images hide the state line.
                if (target is null || request.IsCancellationRequested)
                {
                    if (file.IsImage) state.IsVisible = false;
                    progress.Set(0);
                    feedback?.Invoke("");
                    return;
                }
                data ??= await downloadFile();
                cancel.IsVisible = false;
                if (!file.IsImage) setState("Сохранение…");
                await Write(target, data, request.Token);
                progress.Set(1);
                setState("Файл сохранён");
            }
            finally { target?.Dispose(); }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            if (!session.IsCancellationRequested) setState("Скачивание отменено");
        }
        catch (Exception error) when (error is HttpRequestException or ApiError or IOException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException
            or OperationCanceledException)
        {
            // Server and HTTP errors use the shared error text, access denial gets its own message
            // and everything else gets a generic failure.
            setState(error is ApiError or HttpRequestException ? Ui.Error(error) :
                error is UnauthorizedAccessException ? "Нет доступа к выбранной папке." :
                "Не удалось сохранить файл.");
        }
        finally
        {
            // Restores the buttons and clears receiving on every path, which allows the next save.
            progress.IsVisible = cancel.IsVisible = false;
            download.IsVisible = true;
            download.IsEnabled = true;
            receiving = null;
        }
    }

    /// <summary>
    /// Without a local path, the storage stream is truncated when seekable, so a longer old file
    /// leaves no trailing bytes. With a local path, the data goes to a hidden temporary file in the
    /// same folder and is then moved over the target, so the target is replaced only after a
    /// complete write. The finally block deletes the temporary file if the write or the move
    /// failed.
    /// </summary>
    static async Task Write(IStorageFile target, byte[] bytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string? path = target.TryGetLocalPath();
        if (path is null)
        {
            await using Stream stream = await target.OpenWriteAsync();
            if (stream.CanSeek) stream.SetLength(0);
            await stream.WriteAsync(bytes);
            return;
        }
        string folder = Path.GetDirectoryName(path)!;
        string temporary = Path.Combine(
            folder, ".lostik-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, token);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Backslashes become slashes so Windows-style folders are stripped on any platform, for
    /// example "a\b\c.png" becomes "c.png". A null or empty result falls back to a generic name
    /// chosen by file kind.
    /// </summary>
    public static string FileName(MediaFile item) =>
        (Path.GetFileName(item.Name?.Replace('\\', '/')) ?? "") is var name && name.Length > 0
            ? name : item.IsImage ? "Изображение" : "Вложение";

    /// <summary>
    /// Checks the leading bytes for the standard JPEG, PNG and GIF signatures, and for the WebP tag
    /// at offset 8 of its RIFF header. It returns an empty string for anything else, so the
    /// suggested name is left unchanged.
    /// </summary>
    static string ImageExtension(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(new byte[] { 0xff, 0xd8, 0xff })) return ".jpg";
        if (bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4e, 0x47 })) return ".png";
        if (bytes.StartsWith("GIF8"u8)) return ".gif";
        return bytes.Length >= 12 && bytes.Slice(8, 4).SequenceEqual("WEBP"u8) ? ".webp" : "";
    }

    /// <summary>
    /// Uses binary units with up to one decimal for kilobytes and two for megabytes, and the "#"
    /// format drops trailing zeros. 1536 gives 1.5 KB, 2048 gives 2 KB and 1048576 gives 1 MB, with
    /// the decimal separator taken from the current culture.
    /// </summary>
    static string FileSize(long bytes) => bytes < 1024 ? $"{bytes} Б" :
        bytes < 1048576 ? $"{bytes / 1024.0:0.#} КБ" : $"{bytes / 1048576.0:0.##} МБ";

}
