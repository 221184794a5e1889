using Microsoft.Extensions.Logging;
using Windows.Media.SpeechRecognition;

namespace MelbeNor.Recording;

/// <summary>
/// Dictation for the browser extension, on Windows speech recognition: while it runs, the words
/// heard so far (<see cref="PartialRecognized"/>) and each finished phrase
/// (<see cref="PhraseRecognized"/>) are raised, on a background thread.
/// </summary>
internal sealed class SpeechCaptionService
{
    /// <summary>What Windows answers while "Online speech recognition" is off in its privacy settings.</summary>
    private const int SpeechPrivacyDeclined = unchecked((int)0x80045509);

    private readonly ILogger<SpeechCaptionService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SpeechRecognizer? _recognizer;

    public SpeechCaptionService(ILogger<SpeechCaptionService> logger) => _logger = logger;

    public event Action<string>? PhraseRecognized;
    public event Action<string>? PartialRecognized;

    public bool IsRunning { get; private set; }

    /// <summary>True when the last start failed because Windows' online speech recognition is off.</summary>
    public bool NeedsOnlineSpeechConsent { get; private set; }

    /// <summary>
    /// Starts dictating in <paramref name="language"/> (a tag such as "en-US"; another region of the
    /// same language, else the system's speech language, when Windows lacks it). A running dictation
    /// is stopped first. On failure <see cref="IsRunning"/> stays false.
    /// </summary>
    public async Task StartAsync(string language)
    {
        await _gate.WaitAsync();
        try
        {
            await StopCoreAsync();
            NeedsOnlineSpeechConsent = false;
            var recognizer = Create(language);
            try
            {
                recognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "dictation"));
                var compiled = await recognizer.CompileConstraintsAsync();
                if (compiled.Status != SpeechRecognitionResultStatus.Success)
                {
                    _logger.LogWarning("Dictation is unavailable: {Status}", compiled.Status);
                    recognizer.Dispose();
                    return;
                }
                recognizer.HypothesisGenerated += (_, e) => PartialRecognized?.Invoke(e.Hypothesis.Text);
                recognizer.ContinuousRecognitionSession.ResultGenerated += (_, e) =>
                {
                    if (e.Result.Status == SpeechRecognitionResultStatus.Success && !string.IsNullOrWhiteSpace(e.Result.Text))
                        PhraseRecognized?.Invoke(e.Result.Text);
                };
                // Windows ends the session itself after a long silence.
                recognizer.ContinuousRecognitionSession.Completed += (_, _) =>
                {
                    if (ReferenceEquals(_recognizer, recognizer)) IsRunning = false;
                };
                await recognizer.ContinuousRecognitionSession.StartAsync();
                _recognizer = recognizer;
                IsRunning = true;
            }
            catch
            {
                recognizer.Dispose();
                throw;
            }
        }
        catch (Exception ex) when (ex.HResult == SpeechPrivacyDeclined)
        {
            NeedsOnlineSpeechConsent = true;
            _logger.LogInformation("Dictation needs online speech recognition turned on in Windows");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dictation could not start");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopCoreAsync()
    {
        var recognizer = _recognizer;
        _recognizer = null;
        IsRunning = false;
        if (recognizer is null) return;
        try
        {
            if (recognizer.State != SpeechRecognizerState.Idle)
                await recognizer.ContinuousRecognitionSession.StopAsync();
        }
        catch (Exception ex)
        {
            // Already ended by Windows: nothing left to stop.
            _logger.LogDebug(ex, "Dictation had already stopped");
        }
        recognizer.Dispose();
    }

    private static SpeechRecognizer Create(string language)
    {
        var supported = SpeechRecognizer.SupportedTopicLanguages;
        var primary = language.Split('-')[0];
        var match = supported.FirstOrDefault(l => string.Equals(l.LanguageTag, language, StringComparison.OrdinalIgnoreCase))
                    ?? supported.FirstOrDefault(l => string.Equals(l.LanguageTag.Split('-')[0], primary, StringComparison.OrdinalIgnoreCase));
        return match is null ? new SpeechRecognizer() : new SpeechRecognizer(match);
    }
}
