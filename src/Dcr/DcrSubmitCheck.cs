namespace MelbeNor.Dcr;

/// <summary>
/// Result of <see cref="DcrSubmitGate.Check"/>. <b>CanSubmit</b> drives the button's
/// IsEnabled; <b>Reason</b> is the helper text shown beside it whenever the report is
/// incomplete enough to warrant a message — stays null in the one case where disabled
/// without explanation is right (report already submitted).
/// </summary>
internal sealed record DcrSubmitCheck(bool CanSubmit, string? Reason);
