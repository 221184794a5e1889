using MelbeNor.Network;

namespace MelbeNor.Dcr;

/// <summary>
/// The subset of <see cref="IOdooApiClient"/> the DCR feature needs. Kept as a
/// seam so queue and widget logic can be unit-tested without a live database.
/// Every method translates the server's envelopes into the existing client
/// exceptions: <see cref="AuthRequiredException"/> on 401,
/// <see cref="OdooApiException"/> on other failures, and
/// <see cref="WebSessionUnavailableException"/> when the module predates the
/// contract.
/// </summary>
internal interface IDcrApi
{
    /// <summary>
    /// Each call below throws the three exceptions listed above rather than returning error
    /// envelopes.
    /// </summary>
    Task<DcrContextResponse> GetDcrContextAsync(CancellationToken ct = default);

    Task<DcrDetailEnvelope> GetDcrTodayAsync(int siteId, string date, CancellationToken ct = default);

    Task<DcrDetailEnvelope> CreateDcrDetailAsync(
        int siteId, string detailDate, CancellationToken ct = default);

    /// <summary>
    /// Adding and updating lines go through request objects, not loose arguments.
    /// </summary>
    Task<DcrLineAddResponse> AddDcrLineAsync(DcrLineAddRequest request, CancellationToken ct = default);

    Task<DcrLineUpdateResponse> UpdateDcrLineAsync(
        DcrLineUpdateRequest request, CancellationToken ct = default);

    Task<DcrPhotoUploadResponse> UploadDcrPhotoAsync(
        DcrPhotoUploadRequest request, CancellationToken ct = default);

    /// <summary>
    /// Takes the detail's id, so the detail must exist on the server first.
    /// </summary>
    Task<DcrSubmitResponse> SubmitDcrDetailAsync(int detailId, CancellationToken ct = default);
}
