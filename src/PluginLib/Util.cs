/*
 * Tells whether the host is 64-bit NT-family Windows, regardless of the process's own bitness.
 */
using System;

namespace PluginLib
{
	public static class Util
	{
		public static bool On64BitWindows()
		{
			return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.Is64BitOperatingSystem;
		}
	}
}
