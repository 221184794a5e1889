using System;
using System.Collections.Generic;
using System.Linq;
using Sentry;

namespace MelbeNor.Utilities;

/// <summary>
/// Scrubs a Sentry event of everything that could identify the operator or leak our data,
/// using the given <see cref="CrashScrubber"/>.
///
/// The event is mutated in place and returned so it can serve as a <c>BeforeSend</c> hook.
/// Kept separate from the SDK wiring so it can be unit-tested in isolation.
/// </summary>
internal static class CrashEventScrubber
{
	/// <summary>
	/// Mutates and returns the same instance, never null.
	/// </summary>
	internal static SentryEvent Scrub(SentryEvent evt, CrashScrubber scrubber)
	{
		// Identity: never attach who the operator is or where they came from.
		evt.User = new SentryUser();
		// Replaced with empty objects rather than null.
		evt.Request = new SentryRequest();
		evt.ServerName = null;

		// Breadcrumbs can hold arbitrary text — drop them all rather than reason
		// about which ones are safe.
		if (evt.Breadcrumbs is ICollection<Breadcrumb> crumbs && !crumbs.IsReadOnly)
			crumbs.Clear();

		// Read-only collections are left as they are, not copied.
		if (evt.Extra is IDictionary<string, object> extra && !extra.IsReadOnly)
			extra.Clear();

		// Device context carries the hostname (in Device.Name) and timezone — PII. The OS
		// family/version are a separate field and survive.
		evt.Contexts.Device.Name = null;
		evt.Contexts.Device.Timezone = null;

		// Messages and tags can echo a record name or a path.
		if (evt.Message is { } message)
		{
			message.Message = scrubber.Scrub(message.Message);
			message.Formatted = scrubber.Scrub(message.Formatted);
		}

		evt.TransactionName = scrubber.Scrub(evt.TransactionName);

		// Copied first because SetTag writes into the collection being enumerated.
		foreach (var tag in evt.Tags.ToArray())
			evt.SetTag(tag.Key, scrubber.Scrub(tag.Value));

		// Exception messages and stack frames carry file paths and data — scrub the strings,
		// keep the shape so the crash stays diagnosable.
		foreach (var exception in evt.SentryExceptions ?? Array.Empty<Sentry.Protocol.SentryException>())
		{
			// Value is the exception message text.
			exception.Value = scrubber.Scrub(exception.Value);
			exception.Module = scrubber.Scrub(exception.Module);
			ScrubMechanism(exception.Mechanism, scrubber);
			ScrubFrames(exception.Stacktrace, scrubber);
		}

		foreach (var thread in evt.SentryThreads ?? Array.Empty<SentryThread>())
			ScrubFrames(thread.Stacktrace, scrubber);

		// Debug images carry module paths (`C:\Users\<name>\AppData\...`), so they are scrubbed too.
		foreach (var image in evt.DebugImages ?? new List<Sentry.Protocol.DebugImage>())
		{
			image.CodeFile = scrubber.Scrub(image.CodeFile);
			image.DebugFile = scrubber.Scrub(image.DebugFile);
		}

		return evt;
	}

	/// <summary>
	/// The mechanism carries a <c>description</c> and a <c>data</c> bag that can hold a file path.
	/// String data is sanitised in place; non-string data is removed.
	/// </summary>
	private static void ScrubMechanism(Sentry.Protocol.Mechanism? mechanism, CrashScrubber scrubber)
	{
		if (mechanism == null) return;

		mechanism.Description = scrubber.Scrub(mechanism.Description);

		// Copied first because the loop assigns and removes entries.
		foreach (var entry in mechanism.Data.ToArray())
		{
			var (key, value) = entry;
			// Non-string values can't be scrubbed as text, so they are removed.
			if (value is string text)
				mechanism.Data[key] = scrubber.Scrub(text);
			else
				mechanism.Data.Remove(key);
		}
	}

	private static void ScrubFrames(SentryStackTrace? trace, CrashScrubber scrubber)
	{
		// A missing trace yields no frames to scrub.
		foreach (var frame in trace?.Frames ?? new System.Collections.Generic.List<SentryStackFrame>())
		{
			frame.FileName = scrubber.Scrub(frame.FileName);
			frame.AbsolutePath = scrubber.Scrub(frame.AbsolutePath);
			frame.Module = scrubber.Scrub(frame.Module);
			frame.Package = scrubber.Scrub(frame.Package);

			// Source context and local variables can hold the very data we are guarding.
			frame.ContextLine = null;
			// Cleared in place, since the frame owns these collections.
			frame.PreContext.Clear();
			frame.PostContext.Clear();
			frame.Vars.Clear();
		}
	}
}
