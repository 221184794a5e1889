namespace MelbeNor.UI.Sop;

/// <summary>
/// What the user wants deleted when they pick "ta bort" from
/// the SOP Recorder context menu (Session, Tour list, or Materials list).
/// </summary>
internal enum TourDeleteScope
{
    /// <summary>Remove the local card / file but leave the Odoo record intact.</summary>
    Local,

    /// <summary>Remove local AND unlink the corresponding foxsop.recorded.tour at Odoo.</summary>
    Both,
}
