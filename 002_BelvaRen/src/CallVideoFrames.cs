/*
 * Reads video frames that another process writes into a named shared memory block of three
 * fixed-size slots. Each slot starts with a sequence counter, width and height. Read copies the
 * pixels into a scratch buffer between two reads of that counter, and accepts the frame only if
 * the counter is unchanged. It then copies the frame into a WriteableBitmap that is reused while
 * the frame size stays the same.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace BelvaRen;

/// <summary>Обмен видеокадрами через разделяемую память: три слота с заголовком и пикселями BGRA.</summary>
sealed class CallVideoFrames : IDisposable {
    const int Header = 16;
    const int MaxWidth = 960, MaxHeight = 540;
    const int Payload = MaxWidth * MaxHeight * 4;
    /// <summary>
    /// Each slot is 16 header bytes plus 960×540×4 = 2,073,600 pixel bytes, so slot 2 starts at 2 ×
    /// 2,073,616 = 4,147,232.
    /// </summary>
    const int SlotSize = Header + Payload;
    readonly MemoryMappedFile memory;
    readonly MemoryMappedViewAccessor view;
    byte[]? pixels;
    /// <summary>
    /// Last accepted counter per slot; starting at 0 means a header still reading 0 counts as
    /// already seen.
    /// </summary>
    readonly int[] sequence = new int[3];

    public string Name { get; } = @"Local\LostikVideo-" + Guid.NewGuid().ToString("N");

    public CallVideoFrames() {
        memory = MemoryMappedFile.CreateNew(Name, 3 * SlotSize);
        view = memory.CreateViewAccessor(0, 3 * SlotSize, MemoryMappedFileAccess.Read);
    }

    public bool Read(int slot, ref WriteableBitmap? target) {
        long offset = (long)slot * SlotSize;
        int before = view.ReadInt32(offset);
        // An odd counter marks a write in progress; an unchanged one means no new frame.
        if (before == sequence[slot] || (before & 1) != 0) return false;
        Thread.MemoryBarrier();
        int width = view.ReadInt32(offset + 4), height = view.ReadInt32(offset + 8);
        if (width < 1 || height < 1 || width > MaxWidth || height > MaxHeight) {
            // A size of exactly 0×0 means the slot has no video, so the counter is accepted and
            // target cleared; any other out-of-range size is left for a later call.
            if (width != 0 || height != 0) return false;
            sequence[slot] = before;
            target = null;
            return true;
        }
        int rowLength = width * 4;
        pixels ??= new byte[Payload];
        view.ReadArray(offset + Header, pixels, 0, rowLength * height);
        Thread.MemoryBarrier();
        // A changed counter means the slot was rewritten during the copy, so this frame is
        // dropped.
        if (view.ReadInt32(offset) != before) return false;
        sequence[slot] = before;
        if (target == null || target.PixelSize != new PixelSize(width, height)) {
            target = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        }
        using var framebuffer = target.Lock();
        // When the bitmap stride differs from the packed row length (640 wide gives 2560 bytes per
        // row), rows are copied one at a time.
        if (framebuffer.RowBytes == rowLength) {
            Marshal.Copy(pixels, 0, framebuffer.Address, rowLength * height);
        } else {
            for (int row = 0; row < height; row++) {
                Marshal.Copy(pixels, row * rowLength, framebuffer.Address + row * framebuffer.RowBytes, rowLength);
            }
        }
        return true;
    }

    public void Dispose() {
        view.Dispose();
        memory.Dispose();
    }
}
