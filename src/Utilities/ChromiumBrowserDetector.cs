using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace MelbeNor.Utilities;

/// <summary>
/// Finds an installed Chromium browser to open pages in.
///
/// Preference order:
/// 1. The user's configured HTTPS handler, when it is Chromium
///    (Chrome, Edge or Brave).
/// 2. The first Chromium exe found among the known browsers.
///
/// Returns <c>null</c> when no Chromium browser is installed.
/// </summary>
internal static class ChromiumBrowserDetector
{
	/// <summary>
	/// Array order is the fallback preference in step 2. ProgIdPrefix is matched as a
	/// case-insensitive prefix of the UserChoice ProgId.
	/// </summary>
	private static readonly (string Exe, string ProgIdPrefix, string Name)[] Known =
	[
		("chrome.exe", "ChromeHTML", "Google Chrome"),
		("msedge.exe", "MSEdgeHTM", "Microsoft Edge"),
		("brave.exe", "BraveHTML", "Brave"),
	];

	/// <summary>An installed Chromium browser.</summary>
	internal sealed record Browser(string Name, string ExePath);

	/// <summary>The best installed Chromium browser, or <c>null</c> if none.</summary>
	internal static Browser? PreferredChromium()
	{
		// 1. Honour the configured HTTPS handler when it is Chromium-based.
		var progId = DefaultHttpsProgId();
		if (progId != null)
		{
			foreach (var (exe, prefix, name) in Known)
			{
				// A matching handler whose exe can't be found falls through to step 2.
				if (!progId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
				var path = ExePathFor(exe);
				if (path != null) return new Browser(name, path);
			}
		}

		// 2. First known browser that is actually installed.
		foreach (var (exe, _, name) in Known)
		{
			var path = ExePathFor(exe);
			if (path != null) return new Browser(name, path);
		}

		return null;
	}

	/// <summary>Launches <paramref name="url"/> in the given browser.</summary>
	internal static void Open(string url, Browser browser)
	{
		var info = new ProcessStartInfo
		{
			FileName = browser.ExePath,
			// Passed as one quoted argument so the URL can't add browser switches.
			Arguments = "\"" + url?.Replace("\"", "%22") + "\"",
			UseShellExecute = true,
		};
		Process.Start(info);
	}

	// ── Registry lookups ────────────────────────────────────────────────

	private static string? DefaultHttpsProgId()
	{
		try
		{
			// Only the per-user choice is read. Any registry error counts as no preference.
			using var key = Registry.CurrentUser.OpenSubKey(
				@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
			return key?.GetValue("ProgId") as string;
		}
		catch
		{
			return null;
		}
	}

	private static string? ExePathFor(string exe)
	{
		// The per-user App Paths entry wins over the machine-wide one.
		foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
		{
			try
			{
				using var key = hive.OpenSubKey(
					@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
				// The key's unnamed default value holds the exe path. Entries pointing at a
				// missing file are skipped.
				var path = key?.GetValue(null) as string;
				if (path != null && File.Exists(path)) return path;
			}
			catch
			{
				// Key/hive absent — keep looking.
			}
		}
		return null;
	}
}
