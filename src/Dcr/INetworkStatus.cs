namespace MelbeNor.Dcr;

/// <summary>
/// Online status of the DCR capability. Independent of the activity-sync
/// connectivity state, which describes a different feature.
/// </summary>
internal interface INetworkStatus
{
    /// <summary>
    /// Changed carries the new value.
    /// </summary>
    bool IsOnline { get; }
    event Action<bool>? Changed;
}
