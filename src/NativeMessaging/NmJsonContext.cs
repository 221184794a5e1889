using System.Text.Json.Serialization;
using MelbeNor.Recording;

namespace MelbeNor.NativeMessaging;

/// <summary>
/// Source-generated JSON serializer context for native tour step messages.
/// Eliminates reflection-based JSON serialization at runtime.
/// </summary>
[JsonSerializable(typeof(NativeTourStep))]
internal partial class NmJsonContext : JsonSerializerContext
{
}
