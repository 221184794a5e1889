namespace MelbeNor.Dcr;

/// <summary>
/// Result of <see cref="DcrSyncEngine.SubmitAsync"/>. Reason, when set, is already formatted
/// in user-facing language (same wording as DcrSubmitCheck's Reason) so the caller can
/// show it straight, without its own mapping from Caldafen's error codes.
/// </summary>
internal sealed record DcrSubmitResult(bool Ok, string? Message);
