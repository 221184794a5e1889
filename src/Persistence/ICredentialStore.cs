namespace MelbeNor.Persistence;

internal interface ICredentialStore
{
    /// <summary>
    /// The server connection key, kept apart from the AI key below.
    /// </summary>
    string? GetApiKey();
    void SaveApiKey(string apiKey);
    void DeleteApiKey();

    /// <summary>Stores the AI service access key.</summary>
    string? GetAnthropicApiKey();
    /// <summary>
    /// Passing null erases the stored key, as the caption service does at start.
    /// </summary>
    void SetAnthropicApiKey(string? apiKey);
}
