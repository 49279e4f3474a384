/*
 * Bit flags for thumbnail requests that can be combined with bitwise OR, where None is zero.
 */
using System;
using Quaratia.Platform.Win32.WinApi;

namespace Quaratia.Platform.Win32.WinApi
{
	[Flags]
	public enum ThumbnailOptions: int
	{
		None = 0,
		BiggerSizeOk = 1,
		InMemoryOnly = 2,
		IconOnly = 4,
		ThumbnailOnly = 8,
		InCacheOnly = 16,
	}
}
