/*
 * Five distinct icon values; every later name is an alias sharing one of them, so aliases compare
 * equal.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace LostikPreview;

internal enum BrandIcon
{
	Logo,
	Online,
	Offline,
	Connecting,
	Unknown,
	Sync = Connecting,
	Waiting = Connecting,
	Ok = Online,
	Teased = Online,
	Disconnected = Offline,
	Runners = Logo,
}
