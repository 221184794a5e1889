/*
 * Request and reply shapes for opening a web session. The request sends employee ids and a capture
 * version. The reply returns a token, its expiry, an iframe URL, and the companies and employees
 * it covers. The attributes fix the snake_case JSON names, so renaming a C# property leaves the
 * wire format unchanged.
 */
namespace MelbeNor.Drawings;

using System.Text.Json.Serialization;

public sealed class WebSessionRequest
{
    [JsonPropertyName("employee_ids")]
    public int[] EmployeeIds { get; set; } = [];

    [JsonPropertyName("capture_version")]
    public string CaptureVersion { get; set; } = null!;
}

public sealed class WebSessionResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = null!;

    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; set; }

    [JsonPropertyName("iframe_url")]
    public string IframeUrl { get; set; } = null!;

    [JsonPropertyName("companies")]
    public List<WebSessionCompany> Companies { get; set; } = [];

    [JsonPropertyName("employees")]
    public List<WebSessionEmployee> Employees { get; set; } = [];
}

public sealed class WebSessionCompany
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;
}

public sealed class WebSessionEmployee
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// Barcode and Pin stay null when the JSON omits them or sends null.
    /// </summary>
    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("pin")]
    public string? Pin { get; set; }
}
