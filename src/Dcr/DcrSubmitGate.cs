namespace MelbeNor.Dcr;

/// <summary>
/// The single completeness check behind both the button's disabled state and
/// <see cref="DcrSyncEngine.SubmitAsync"/>. Pure, so the rules are unit‑testable without a
/// store or a network.
/// </summary>
internal static class DcrSubmitGate
{
    public static DcrSubmitCheck Check(
        bool online,
        LocalDcrDetail? detail,
        IReadOnlyCollection<LocalDcrLine> lines,
        IReadOnlyCollection<LocalDcrPhoto> photos)
    {
        // The checks run in this order, which decides the reason shown. For example, a refused row
        // is reported even while offline.
        if (detail is null)
            // No report for this site/date — nothing to explain.
            return new DcrSubmitCheck(false, null);

        if (detail.State != LocalDcrDetail.StateDraft)
            // Already locked on the server. Silent disabled state — the report's own state
            // badge already says Submitted.
            return new DcrSubmitCheck(false, null);

        // Photos alone don't count; at least one line is needed.
        if (lines.Count == 0)
            return new DcrSubmitCheck(false, "Add at least one activity before submitting.");

        // Lines and photos are counted together: one refused line and two refused photos read "3
        // items weren't accepted".
        int errors = lines.Count(l => l.SyncStatus == LocalDcrLine.StatusError)
                 + photos.Count(p => p.SyncStatus == LocalDcrPhoto.StatusError);
        if (errors > 0)
            // A refused row is out of the sync queue for good, so it blocks the submit until
            // it is edited or removed.
            return new DcrSubmitCheck(false,
                errors == 1
                    ? "One item wasn't accepted by Caldafen. Edit or remove it before submitting."
                    : $"{errors} items weren't accepted by Caldafen. Edit or remove them before submitting.");

        if (!online)
            return new DcrSubmitCheck(false, "You're offline. You can submit once you're back online.");

        // Model invariant. An invariant violation must never fall through to a green,
        // clickable button — the server would reject it with an unhelpful error instead of a
        // friendly reason.
        var pending = lines.Count(l => l.SyncStatus != LocalDcrLine.StatusSynced)
                      + photos.Count(p => p.SyncStatus != LocalDcrPhoto.StatusSynced);
        // Refused rows never reach this point, so pending counts only rows still queued.
        if (detail.OdooId is null || pending > 0)
            return new DcrSubmitCheck(false, "Waiting for everything to be sent before you can submit.");

        return new DcrSubmitCheck(true, null);
    }
}
