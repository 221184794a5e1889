/*
 * Immutable settings for one recording: output path, captured screen region, frame rate, and audio
 * and camera flags.
 */
using System.Windows;

namespace MelbeNor.Recording;

internal sealed record VideoRecorderOptions(
    string OutputPath,
    Rect Region,
    int Fps = 30,
    int MaxHeight = 0,
    bool RecordMic = true,
    bool RecordSystem = false,
    bool AudioMono = false,
    bool ShowCamera = false,
    bool MuteMic = false,
    bool MuteSystem = false);
