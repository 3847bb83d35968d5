/*
 * Drives a Grok child process over newline-delimited JSON-RPC on stdin and stdout. Request writes
 * one message with a fresh id, then reads lines until the response with that id arrives. Along the
 * way it streams session/update notifications to emit as AgentOutput, answers permission requests,
 * and rejects any other agent request. Each public entry point builds a session, calls
 * Authenticate (initialize, then authenticate), and then sends session/new and further requests
 * one at a time. A single reader serves each request, so requests are never overlapped.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EvviLix.Client;

/// <summary>Grok Build's ACP stdio transport.</summary>
internal sealed class GrokSession : IDisposable
{
    private readonly Process process;
    private readonly CancellationToken token;
    private readonly CancellationTokenRegistration cancel;
    /// <summary>
    /// Standard error is read from construction onward. Its text is appended to the error raised
    /// when stdout closes.
    /// </summary>
    private readonly Task<string> errors;
    private readonly Action<AgentOutput> emit;
    /// <summary>
    /// Holds the last request id issued. Pre-incrementing it makes the first id 1.
    /// </summary>
    private int next;

    private GrokSession(string root, Action<AgentOutput> emit, CancellationToken token,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        this.emit = emit;
        this.token = token;
        process = CodingAgents.Start(CodingAgent.Grok, ["--no-auto-update", "agent", "stdio"], root, environment);
        // Cancelling the token stops the process, which also ends any pending read or write.
        cancel = token.Register(() => CodingAgents.Stop(process));
        errors = process.StandardError.ReadToEndAsync(token);
    }

    public void Dispose()
    {
        // The registration is dropped first, so a later cancellation cannot call Stop on an
        // already disposed Process.
        cancel.Dispose();
        CodingAgents.Stop(process);
        process.Dispose();
    }

    private async Task Write(object message)
    {
        // Each message is one JSON object on one line. Flushing makes the child see it at once
        // instead of when the buffer fills.
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), token);
        await process.StandardInput.FlushAsync(token);
    }

    private async Task<JsonElement> Request(string method, object? parameters)
    {
        var id = ++next;
        await Write(new { jsonrpc = "2.0", id, method, @params = parameters });
        while (true)
        {
            // A null line means the child closed stdout. The loop exits and the IOException below
            // is raised.
            var line = await process.StandardOutput.ReadLineAsync(token);
            if (line is null)
            {
                break;
            }
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;

            // Lines carrying a method are notifications or requests from the agent, never the
            // response being awaited, so every branch here continues reading.
            if (root.TryGetProperty("method", out var name))
            {
                if (name.GetString() == "session/update")
                {
                    var note = root.GetProperty("params").GetProperty("update");
                    var kind = CodingAgents.Field(note, "sessionUpdate");
                    if (kind == "agent_message_chunk" &&
                        note.TryGetProperty("content", out var content))
                    {
                        emit(new AgentOutput("chunk", CodingAgents.Field(content, "text")));
                    }
                    if (kind is "tool_call" or "tool_call_update")
                    {
                        var status = CodingAgents.Field(note, "status");
                        var headline = CodingAgents.Field(note, "title");
                        // Maps completed to passed and failed to failed. Any other status, for
                        // example one still in progress, gives an empty outcome.
                        var outcome = status == "completed" ? "passed" : status == "failed" ? "failed" : "";
                        var raw = CodingAgents.Field(note, "kind");
                        // Execute calls are split into test or command by IsVerification on the
                        // title. Every other kind is reported as tool.
                        var boundary = raw == "execute"
                            ? CodingAgents.IsVerification(headline) ? "test" : "command" : "tool";
                        // The whole note is passed as detail along with its toolCallId, so each
                        // update carries the call it belongs to.
                        emit(new AgentOutput(boundary, headline, note.ToString(), CodingAgents.Field(note, "toolCallId"), outcome));
                    }
                    // A session/update has no id, so no reply is written.
                    continue;
                }

                if (root.TryGetProperty("id", out var requestId) &&
                    name.GetString() == "session/request_permission")
                {
                    var request = root.GetProperty("params");
                    // The automatic checkout policy is tried first. If it decides nothing, a human
                    // approver is asked when one is set and allow_once is offered. Otherwise the
                    // request is cancelled.
                    var approval = Checkout is null ? null : Permitted(request, Checkout);
                    if (approval is not null)
                    {
                        // The reply reuses the agent's own id element, whatever its JSON type.
                        await Write(new { jsonrpc = "2.0", id = requestId, result = new { outcome = new { outcome = "selected", optionId = approval } } });
                    }
                    else if (Approve is not null && Option(request, "allow_once") is { } allow)
                    {
                        var by = request.GetProperty("toolCall");
                        // The shell command from rawInput is preferred. When it is empty, the
                        // call's title is shown instead.
                        var command = by.TryGetProperty("rawInput", out var raw) ? CodingAgents.Field(raw, "command") : "";
                        var tool = CodingAgents.Field(by, "kind") == "execute"
                            ? ApprovalRequest.Shell("execute", command.Length > 0 ? command : CodingAgents.Field(by, "title"), ApprovalRequest.Pretty(by))
                            : ApprovalRequest.Tool(CodingAgents.Field(by, "kind") is { Length: > 0 } k ? k : "tool", CodingAgents.Field(by, "title"), ApprovalRequest.Pretty(by));
                        // Approval selects allow_once. Refusal selects reject_once when offered;
                        // otherwise choice is null and the reply is cancelled.
                        var choice = await Approve(tool) ? allow : Option(request, "reject_once") is { } deny ? deny : null;
                        await Write(new { jsonrpc = "2.0", id = requestId, result = new { outcome = choice is null ? (object)new { outcome = "cancelled" } : new { outcome = "selected", optionId = choice } } });
                    }
                    else
                    {
                        // The request is surfaced to the output as well as cancelled, so the
                        // refusal is visible to whoever watches the run.
                        emit(new AgentOutput("permission", "Grok requested additional permission", request.ToString()));
                        await Write(new { jsonrpc = "2.0", id = requestId, result = new { outcome = new { outcome = "cancelled" } } });
                    }
                }
                else if (root.TryGetProperty("id", out _))
                {
                    // Any other agent request gets error -32601, JSON-RPC's method-not-found code,
                    // so the agent is not left waiting for a reply.
                    await Write(new { jsonrpc = "2.0", id = root.GetProperty("id"), error = new { code = -32601, message = "Unsupported client method" } });
                }
                continue;
            }

            // Responses with another id, or with an id that is not an integer, are skipped.
            if (!root.TryGetProperty("id", out var responseId) ||
                !responseId.TryGetInt32(out var responseValue) || responseValue != id)
            {
                continue;
            }
            if (root.TryGetProperty("error", out var error))
            {
                // A JSON-RPC error becomes InvalidOperationException. CheckAuthentication relies
                // on this to report false.
                throw new InvalidOperationException(CodingAgents.Field(error, "message"));
            }
            // Clone is needed because the document is disposed when this iteration ends.
            return root.GetProperty("result").Clone();
        }
        throw new IOException("Grok closed its connection. " + (await errors).Trim());
    }

    /// <summary>The optionId the client has chosen for the checkout, or null.</summary>
    private string? Checkout { get; init; }

    /// <summary>Ask a person instead of answering for them, when the agent's own prompt lets them.</summary>
    private Func<ApprovalRequest, Task<bool>>? Approve { get; init; }

    /// <summary>The optionId labelled for an ACP permission kind, or null if it is not offered.</summary>
    private static string? Option(JsonElement request, string kind) =>
        request.TryGetProperty("options", out var options)
            ? CodingAgents.Field(options.EnumerateArray().FirstOrDefault(o => CodingAgents.Field(o, "kind") == kind), "optionId") switch
            {
                { Length: > 0 } id => id,
                _ => null,
            }
            : null;

    /// <summary>
    /// The optionId to answer with when the vault itself permits this request, or null to
    /// decide nothing. Only an edit, delete or move inside the checkout, or a plain
    /// ticket command that is not denied, is approved.
    /// </summary>
    internal static string? Permitted(JsonElement request, string checkout)
    {
        // Without a toolCall or options there is nothing to approve, so no automatic decision is
        // made.
        if (!request.TryGetProperty("toolCall", out var call) ||
            !request.TryGetProperty("options", out var options))
        {
            return null;
        }
        // Only allow_once is ever chosen automatically, so each later request is judged again.
        var once = CodingAgents.Field(options.EnumerateArray().FirstOrDefault(o => CodingAgents.Field(o, "kind") == "allow_once"), "optionId");
        if (once.Length == 0)
        {
            return null;
        }
        return CodingAgents.Field(call, "kind") switch
        {
            "edit" or "delete" or "move" => WithinCheckout(call, checkout) ? once : null,
            "execute" => ConfirmedTicketCommand(call) ? once : null,
            _ => null,
        };
    }

    /// <summary>True when every file the tool names is inside the checkout.</summary>
    private static bool WithinCheckout(JsonElement call, string checkout)
    {
        // The trailing separator stops a sibling from matching. For example, a checkout of
        // /work/repo gives the root /work/repo/, so /work/repo2/a fails; a location equal to the
        // checkout itself also fails.
        var root = Path.GetFullPath(checkout).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var locations = call.TryGetProperty("locations", out var paths)
            ? paths.EnumerateArray().Select(l => CodingAgents.Field(l, "path")).ToList()
            : [];
        // A call that names no locations is refused. Relative paths resolve against the checkout,
        // and GetFullPath removes any .. segments before the prefix test. Case is ignored only on
        // Windows.
        return locations.Count > 0 && locations.All(p => p.Length > 0 &&
            Path.GetFullPath(p, checkout).StartsWith(root, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    }

    /// <summary>True for a single `evvilix` command that is not denied, and nothing else.</summary>
    private static bool ConfirmedTicketCommand(JsonElement call)
    {
        var command = (call.TryGetProperty("rawInput", out var raw)
            ? CodingAgents.Field(raw, "command") : "").Trim();
        if (command.Length == 0)
        {
            return false;
        }
        // For "evvilix show 12" the pieces are evvilix, show and 12, and show is checked against
        // the denied list. "evvilix show 12 && rm x" is rejected by the & character.
        var pieces = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The first word must be exactly evvilix and a subcommand must follow. Chaining,
        // redirection, substitution and line-break characters anywhere reject the whole command.
        return pieces.Length >= 2 && pieces[0] == "evvilix"
            && command.IndexOfAny([';', '&', '|', '>', '<', '`', '$', '\n', '\r']) < 0
            && !CodingAgents.DeniedEvviLixCommands.Contains(pieces[1]);
    }

    private async Task Authenticate()
    {
        // The initialize response lists the authMethods this agent offers.
        var initialized = await Request("initialize", new { protocolVersion = 1, clientCapabilities = new { } });
        var available = initialized.GetProperty("authMethods").EnumerateArray()
            .Select(m => CodingAgents.Field(m, "id")).ToHashSet();
        // The API key method is used only when XAI_API_KEY is non-empty and the agent offers
        // xai.api_key. Otherwise cached_token is requested.
        var method = Environment.GetEnvironmentVariable("XAI_API_KEY") is { Length: > 0 } &&
            available.Contains("xai.api_key") ? "xai.api_key" : "cached_token";
        await Request("authenticate", new { methodId = method, args = new { rejectIfNotAuthenticated = true } });
    }

    public static async Task<bool> CheckAuthentication(string root, CancellationToken token)
    {
        // A throwaway session whose output is discarded.
        using var client = new GrokSession(root, _ => { }, token);
        try
        {
            await client.Authenticate();
            return true;
        }
        catch (InvalidOperationException)
        {
            // Only a JSON-RPC error counts as unauthenticated. An IOException from a closed
            // process still propagates.
            return false;
        }
    }

    public static async Task<List<AgentModel>> Models(string root, CancellationToken token)
    {
        using var client = new GrokSession(root, _ => { }, token);
        await client.Authenticate();
        // A session is needed because models and configuration options are reported only by
        // session/new.
        var session = await client.Request("session/new", new { cwd = root, mcpServers = Array.Empty<object>() });
        var efforts = new List<string>();
        if (session.TryGetProperty("configOptions", out var options))
        {
            foreach (var option in options.EnumerateArray().Where(o => CodingAgents.Field(o, "category") == "thought_level"))
            {
                // Values from every thought_level option are pooled, and the same effort list is
                // given to each model.
                efforts.AddRange(option.GetProperty("options").EnumerateArray().Select(o => CodingAgents.Field(o, "value")));
            }
        }
        if (!session.TryGetProperty("models", out var models))
        {
            // An empty list is returned when the session reports no models.
            return [];
        }
        return models.GetProperty("availableModels").EnumerateArray()
            .Select(m => new AgentModel(CodingAgents.Field(m, "modelId"), efforts)).ToList();
    }

    public static async Task Run(AgentSettings settings, string root, string prompt, bool summaryOnly,
        Action<AgentOutput> emit, CancellationToken token,
        IReadOnlyDictionary<string, string>? environment = null,
        Func<ApprovalRequest, Task<bool>>? approve = null)
    {
        // Summary runs drop any custom environment. For other runs, the evvilix location is folded
        // into the environment when it is found.
        environment = summaryOnly ? null : environment;
        if (environment is not null)
        {
            var exe = EvviLixExe.Find();
            if (exe is not null)
            {
                environment = CodingAgents.WithEvviLixOnPath(environment, exe);
            }
        }
        using var client = new GrokSession(root, emit, token, environment)
        { Checkout = summaryOnly ? null : root, Approve = summaryOnly ? null : approve };
        await client.Authenticate();
        var mcpExe = summaryOnly ? null : EvviLixExe.Find();
        // When the executable is found outside summary runs, it is registered as an MCP server
        // running "evvilix mcp". It receives the same environment, sent as name and value pairs.
        var servers = summaryOnly || mcpExe is null ? Array.Empty<object>() : [new
        {
            name = "evvilix", command = mcpExe, args = new[] { "mcp" },
            env = (environment ?? new Dictionary<string, string>()).Select(e => new { name = e.Key, value = e.Value }).ToArray(),
        }];
        var session = await client.Request("session/new", new { cwd = root, mcpServers = servers });
        var sessionId = CodingAgents.Field(session, "sessionId");
        if (settings.Model.Length > 0)
        {
            await client.Request("session/set_model", new { sessionId, modelId = settings.Model });
        }
        if (settings.Effort.Length > 0)
        {
            // Effort is applied through the id of the first thought_level config option.
            var options = session.GetProperty("configOptions");
            var configId = CodingAgents.Field(
                options.EnumerateArray().FirstOrDefault(o => CodingAgents.Field(o, "category") == "thought_level"), "id");
            if (configId.Length == 0)
            {
                throw new InvalidOperationException("This Grok session does not support effort selection.");
            }
            await client.Request("session/set_config_option", new { sessionId, configId, value = settings.Effort });
        }
        if (summaryOnly)
        {
            // Summary runs are switched to plan mode before the prompt is sent.
            await client.Request("session/set_mode", new { sessionId, modeId = "plan" });
        }
        // This request stays open for the whole turn, while updates stream through emit and
        // permission requests are answered.
        var result = await client.Request("session/prompt", new
        {
            sessionId,
            prompt = new[] { new { type = "text", text = prompt } },
        });
        // A turn that ends with stopReason cancelled is raised as OperationCanceledException
        // rather than returned normally.
        if (CodingAgents.Field(result, "stopReason") == "cancelled")
        {
            throw new OperationCanceledException("Grok cancelled the turn.");
        }
    }
}
