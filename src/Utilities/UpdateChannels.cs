using System;
using System.Threading;
using System.Threading.Tasks;
using MelbeNor.Network;

namespace MelbeNor.Utilities;

/// <summary>
/// The update channel a customer opted into.
/// </summary>
internal enum UpdateChannel
{
    Stable,
    Preview
}

/// <summary>
/// The customer's channel choice plus whether the server lets them have Preview
/// at all. Defaults to <see cref="Default"/> - Stable, preview not allowed - which
/// is exactly what every install gets until the server says otherwise.
/// </summary>
internal readonly record struct UpdateChannelState(UpdateChannel Channel, bool PreviewAllowed)
{
    internal static readonly UpdateChannelState Default = new(UpdateChannel.Stable, false);
}

/// <summary>
/// Update-channel policy and feed URL resolution. Kept free of any I/O and any
/// Velopack types so the whole opt-in/absent behaviour is unit testable.
/// </summary>
internal static class UpdateChannels
{
    /// <summary>The server endpoint.</summary>
    internal const string Endpoint = "/api/v1/melbenor/update_channel";
    internal const string StableFeedUrl = "https://app.example/downloads/feed/windows";
    internal const string ChoiceStable = "stable";
    internal const string ChoicePreview = "preview";

    /// <summary>
    /// Anything other than Preview is labelled Stable.
    /// </summary>
    internal static string Label(UpdateChannel channel) => channel switch
    {
        UpdateChannel.Preview => "Preview",
        _ => "Stable"
    };

    /// <summary>
    /// Case and surrounding whitespace are ignored (" Preview " gives Preview); null, empty or
    /// unknown text gives null so callers can fall back.
    /// </summary>
    internal static UpdateChannel? Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        ChoicePreview => UpdateChannel.Preview,
        ChoiceStable => UpdateChannel.Stable,
        _ => null
    };

    /// <summary>
    /// Where to look for updates. An explicit per-install <paramref name="overrideUrl"/>
    /// always wins; otherwise the feed follows the channel.
    /// </summary>
    internal static string FeedUrl(UpdateChannel channel, string? overrideUrl = null)
    {
        // The trimmed override is used for either channel, Stable included.
        if (!string.IsNullOrWhiteSpace(overrideUrl)) return overrideUrl.Trim();

        // The Preview feed is the stable feed with a channel query added.
        return channel switch
        {
            UpdateChannel.Preview => "https://app.example/downloads/feed/windows?channel=preview",
            _ => StableFeedUrl
        };
    }

    /// <summary>
    /// Resolves the channel from the server and the customer's saved choice. The
    /// server gates whether Preview is allowed at all; without that, Stable and
    /// nothing changes. The saved choice only picks between the two once allowed.
    /// </summary>
    internal static UpdateChannelState Resolve(UpdateChannelResponse? server, string? choice)
    {
        // Without server permission the saved choice is ignored entirely: a saved "preview" still
        // yields Stable.
        if (server == null || !server.PreviewAllowed) return UpdateChannelState.Default;

        // Precedence is saved choice, then the server's channel, then Stable. A null choice with
        // server "preview" gives Preview; a saved "stable" overrides server "preview".
        UpdateChannel channel = Parse(choice)
            ?? Parse(server.Channel)
            ?? UpdateChannel.Stable;

        return new UpdateChannelState(channel, PreviewAllowed: true);
    }

    /// <summary>
    /// Async wrapper: asks <paramref name="fetch"/> for the server answer and resolves
    /// it. Errors and timeouts fall through to <see cref="UpdateChannelState.Default"/>,
    /// so a customer whose install cannot reach the server silently stays on Stable.
    /// Cancellation still propagates - it is the app shutting down, not a failure.
    /// </summary>
    internal static async Task<UpdateChannelState> LookupAsync(
        System.Func<CancellationToken, Task<UpdateChannelResponse?>> fetch,
        string? choice,
        CancellationToken ct = default)
    {
        try
        {
            var response = await fetch(ct).ConfigureAwait(false);
            return Resolve(response, choice);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's token was cancelled; a cancellation from inside
            // fetch, such as an HttpClient timeout, falls through to Default.
            throw;
        }
        catch (Exception)
        {
            // Any other failure leaves the install on Stable with preview not allowed.
            return UpdateChannelState.Default;
        }
    }
}
