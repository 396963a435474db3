using System.Text.Json;

namespace SmartMail.Mcp;

/// <summary>
/// The JSON text every tool returns: {"success": true, "data": ...} or
/// {"success": false, "error": {"code", "message", "retryable"}}, so a client can tell an answer
/// from a refusal and knows whether trying again can help.
/// </summary>
public static class McpResponse
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Ok(object data) => JsonSerializer.Serialize(new { success = true, data }, Options);

    public static string Error(string code, string message, bool retryable)
        => JsonSerializer.Serialize(new { success = false, error = new { code, message, retryable } }, Options);

    public static string NotFound(string entity, int id) => Error("NotFound", $"{entity} {id} niet gevonden.", false);

    public static string ValidationError(string message) => Error("ValidationError", message, false);

    public static string TestModeBlocked(string action)
        => Error("TestModeBlocked", $"Actie '{action}' is geblokkeerd omdat testmodus actief is.", false);

    public static string PermissionDenied(string action)
        => Error("PermissionDenied", $"Toestemming geweigerd voor actie: {action}", false);

    public static string ServerError(string message) => Error("ServerError", message, true);
}
