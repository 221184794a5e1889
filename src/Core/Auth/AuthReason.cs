/*
 * Enumerates reasons an authentication prompt can carry; no logic lives here.
 */
namespace MelbeNor.Core.Auth;

internal enum AuthReason
{
    Capture,
    OpenFile,
    SessionExpired,
    Feature,
}
