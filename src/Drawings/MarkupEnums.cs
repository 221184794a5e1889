namespace MelbeNor.Drawings;

/// <summary>How the operator settled a markup that conflicts with the server's copy.</summary>
internal enum MarkupDecision
{
    /// <summary>
    /// Values follow declaration order. Add new decisions at the end.
    /// </summary>
    KeepMine,
    KeepServer,
    KeepBoth,
    Retarget,
    Dismiss,
    SaveAsCopy,
}

/// <summary>What a queued markup operation does.</summary>
internal enum MarkupOpKind
{
    Create,
    Update,
    Delete,
    Comment,
}

/// <summary>Where a queued markup operation stands.</summary>
internal enum MarkupOpState
{
    /// <summary>
    /// The order runs from waiting through sent to the end states.
    /// </summary>
    Pending,
    Inflight,
    Conflict,
    Superseded,
    Rejected,
}

/// <summary>What the drawing viewer does with a navigation request.</summary>
internal enum ViewerNavigationDecision
{
    /// <summary>
    /// Four outcomes for any navigation the viewer is asked to make.
    /// </summary>
    Allow,
    Reauthenticate,
    OpenExternally,
    Block,
}
