/*
 * Turns a string, or a JSON node holding one, into a quoted JSON string literal, or the bare token
 * null for null input.
 */
namespace MelbeNor.NativeMessaging;

internal static class NmJsonHelpers
{
    public static string Q(string s)
    {
        if (s == null)
            return "null";
        return "\"" + System.Text.Json.JsonEncodedText.Encode(s).ToString() + "\"";
    }

    public static string Q(System.Text.Json.Nodes.JsonNode? n)
    {
        if (n == null)
            return "null";
        // A node that does not hold a string makes GetValue throw instead of being quoted.
        return Q(n.GetValue<string>());
    }
}
