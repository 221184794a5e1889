using System;
using System.Linq;
using System.Reflection;
using Sentry;

namespace MelbeNor.Utilities;

/// <summary>
/// Crash reporting, opt-in.
///
/// Sentry starts only when the operator allows it, and every event is routed through
/// <see cref="CrashEventScrubber"/> first — a crash payload carries stack traces and machine
/// context, and that material must not leave the machine unscrubbed.
///
/// The DSN comes from the <c>CaldafenCrashReportingDsn</c> attribute stamped into this assembly
/// at release build time. Without it the reporter stays off even if the operator enables it —
/// there is nowhere to send to, and silence beats a startup exception.
/// </summary>
internal static class CrashReporting
{
	/// <summary>
	/// Non-null only while the SDK is initialised. It is written under Gate.
	/// </summary>
	private static IDisposable? _sdk;

	/// <summary>True while the Sentry SDK is running in this process.</summary>
	internal static bool IsEnabled => _sdk != null;

	/// <summary>True when the operator has allowed crash reports this session.</summary>
	internal static bool IsAllowed => _allowed;

	/// <summary>Pure gate — exposed so tests can pin it without initialising an SDK.</summary>
	internal static bool ShouldStart(bool allowed, string? dsn)
		=> allowed && dsn != null;

	/// <summary>
	/// Resolves the DSN that the release build baked into the assembly. A build without the
	/// attribute yields no DSN and the reporter stays off.
	/// </summary>
	internal static string? ConfiguredDsn(Assembly assembly)
	{
		var value = assembly
			.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(a => a.Key == "CaldafenCrashReportingDsn")?.Value;
		// Whitespace-only counts as absent. Surrounding whitespace is trimmed.
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	/// <summary>The Sentry release string: <c>caldafen-desktop-windows@&lt;version&gt;</c>.</summary>
	internal static string ReleaseName(Assembly assembly)
	{
		var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?? assembly.GetName().Version?.ToString()
			?? "0";

		// Informational versions carry build metadata (a commit hash) after a '+'; trimming it
		// keeps the release name readable.
		var plus = version.IndexOf('+');
		return "caldafen-desktop-windows@" + (plus < 0 ? version : version[..plus]);
	}

	/// <summary>Starts the SDK only if allowed and configured.</summary>
	internal static void StartIfConfigured(bool allowed, Assembly? assembly = null)
	{
		assembly ??= typeof(CrashReporting).Assembly;
		Start(allowed, ConfiguredDsn(assembly), ReleaseName(assembly));
	}

	private static readonly object Gate = new();
	/// <summary>
	/// Starts true. It is volatile because BeforeSend reads it on SDK threads while settings
	/// changes write it.
	/// </summary>
	private static volatile bool _allowed = true;

	/// <summary>
	/// Applies a runtime change of the setting — flips the gate immediately and initialises or
	/// tears down the SDK without an app restart. Event filtering gives way the instant the flag
	/// flips; this adds closing the SDK on top.
	/// </summary>
	internal static void SetAllowed(bool allowed, Assembly? assembly = null)
	{
		if (allowed)
		{
			// If the SDK is already running, Start returns early and only the flag is set.
			StartIfConfigured(true, assembly);
			return;
		}

		// Cleared before disposing, so events still in flight are dropped by Filter.
		_allowed = false;
		IDisposable? sdk;
		// The swap is under the lock so a concurrent Start sees null and can reinitialise. Dispose
		// runs outside the lock.
		lock (Gate) { sdk = _sdk; _sdk = null; }

		// Close the SDK so nothing further goes out after the operator opted out.
		try { sdk?.Dispose(); } catch { }
	}

	internal static void Start(bool allowed, string? dsn, string? release)
	{
		// Recorded even when the SDK won't start, so a false value also makes Filter drop events.
		_allowed = allowed;
		if (!ShouldStart(allowed, dsn)) return;

		lock (Gate)
		{
			if (_sdk != null) return; // already running
			// Init may return null. _sdk then stays null and a later Start tries again.
			_sdk = Init(dsn!, release);
		}
	}

	/// <summary>
	/// Applies the privacy gate to one event. Returns null to drop it outright while crash
	/// reporting is off — no event should be able to slip through on a stale flag.
	/// </summary>
	internal static SentryEvent? Filter(SentryEvent evt, CrashScrubber scrubber)
	{
		if (!_allowed) return null;
		return CrashEventScrubber.Scrub(evt, scrubber);
	}

	private static IDisposable? Init(string dsn, string? release)
	{
		// Built once for the SDK session.
		var scrubber = CrashScrubber.ForThisComputer();

		try
		{
			return SentrySdk.Init(options =>
			{
				options.Dsn = dsn;
				options.Environment = "production";
				options.Release = release;

				// Do not let the SDK capture personal data by default.
				options.SendDefaultPii = false;
				// Frames attached to message events still pass through the scrubber.
				options.AttachStacktrace = true;

				// Desktop app: one global scope for the whole process.
				options.IsGlobalModeEnabled = true;

				// No breadcrumbs.
				options.MaxBreadcrumbs = 0;

				// No performance traces — crash reporting only.
				options.TracesSampleRate = 0;
				options.AutoSessionTracking = false;

				// Every outgoing event passes the privacy gate. A null return drops it.
				options.SetBeforeSend((evt, _) => Filter(evt, scrubber));
			});
		}
		catch
		{
			// A bad DSN or a sandboxed runtime must not take the app down at startup.
			return null;
		}
	}

	/// <summary>Reports one unhandled exception and waits briefly for it to be sent. No-op when
	/// disabled, so call sites need no check.</summary>
	internal static void CaptureUnhandled(Exception exception)
	{
		// Blocks the caller for at most the 2-second flush. Failures are swallowed so a crash path
		// never throws again.
		if (_sdk == null || !_allowed) return;
		try
		{
			SentrySdk.CaptureException(exception);
			SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
		}
		catch { }
	}
}
