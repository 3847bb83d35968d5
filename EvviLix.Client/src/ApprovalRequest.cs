using System.Text.Json;

namespace EvviLix.Client;

/// <summary>
/// A coding agent asking to run a tool. Rule is the key an "always allow" stores in the chat
/// (null when the request cannot be allowed by rule); RuleLabel names it for the operator.
/// </summary>
public sealed record ApprovalRequest(string Subject, string Detail, string? Rule, string RuleLabel)
{
    /// <summary>A shell command: the rule covers commands of the same program.</summary>
    public static ApprovalRequest Shell(string tool, string command, string details)
    {
        var program = command.Trim().Split(' ', 2)[0];
        return program.Length == 0
            ? new(tool + ": " + command, details, null, "")
            : new(tool + ": " + command, details, tool + ":" + program, "`" + program + "` commands");
    }

    /// <summary>Any other tool: the rule covers every use of that tool.</summary>
    public static ApprovalRequest Tool(string tool, string title, string details) =>
        new(title.Length > 0 ? title : tool, details, tool, tool);

    /// <summary>The tool's input as indented JSON, for the detail pane.</summary>
    public static string Pretty(JsonElement input) =>
        JsonSerializer.Serialize(input, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}
