using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvviLix.Client;

// The coding agents the client can drive.
//
// Each one is the stock CLI, run as the user and signed in with its own
// tool; the client never reads or stores a credential. A coding session
// is served this same CLI over MCP, so what the agent does to the store
// happens as this user.
//
// Model catalogs are read live, per account; a provider that cannot be
// asked is reported as an error, never substituted from a table.


public static class CodingAgents
{
    // The models this account may select from, in the order given, with
    // what each supports.
    public static async Task<List<AgentModel>> Models(
        CodingAgent agent, string root, CancellationToken token)
    {
        if (agent == CodingAgent.Grok)
            return await GrokSession.Models(root, token);
        if (agent == CodingAgent.Codex)
        {
            // A nonzero exit means the catalog could not be read; models are never made up in its
            // place.
            var output = await Capture(agent, ["debug", "models"], root, token);
            if (output.Code != 0)
                throw new IOException("Could not read the Codex model catalog.");

            // Models marked "hide" are left out.
            using var catalog = JsonDocument.Parse(output.Output);
            return [.. catalog.RootElement.GetProperty("models").EnumerateArray()
                .Where(m => Field(m, "visibility") != "hide")
                .Select(m => new AgentModel(Field(m, "slug"), [.. m.GetProperty(
                    "supported_reasoning_levels").EnumerateArray().Select(e => Field(e, "effort"))]))];
        }

        // Claude has no catalog command, so the models are read from a short stream-json session.
        // The catalog comes only in the reply to an initialize control request, which is written
        // as soon as the process starts.
        using var claude = Start(agent, [
            "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose"], root);
        // Cancelling kills the CLI. That closes its output and ends the pending ReadLineAsync, so
        // the loop cannot wait forever.
        using var timeout = token.Register(() => Stop(claude));
        // Standard error is drained from the start so it cannot fill its pipe and stall the CLI.
        // The text is only used in the failure message.
        var errors = claude.StandardError.ReadToEndAsync(token);
        try
        {
            await claude.StandardInput.WriteLineAsync(
                "{\"type\":\"control_request\",\"request_id\":\"models\",\"request\":{\"subtype\":\"initialize\"}}");
            await claude.StandardInput.FlushAsync(token);

            // Only the response to `initialize` carries the model catalog;
            // every other line is skipped.
            for (var line = await claude.StandardOutput.ReadLineAsync(token); line != null; line = await claude.StandardOutput.ReadLineAsync(token))
            {
                // Every output line must be JSON; a line that is not throws JsonException out of
                // Models.
                using var message = JsonDocument.Parse(line);
                if (Field(message.RootElement, "type") != "control_response")
                    continue;
                var response = message.RootElement.GetProperty("response");
                var payload = response.GetProperty("response");
                var catalog = payload.GetProperty("models");
                return [.. catalog.EnumerateArray().Select(m => new AgentModel(Field(m, "value"),
                    m.TryGetProperty("supportedEffortLevels", out var efforts)
                        ? [.. efforts.EnumerateArray().Select(x => x.GetString())]
                        : []))];
            }
            // Reached only when output ends before any control_response arrives.
            throw new IOException($"Claude did not return its model catalog. {await errors}");
        }
        finally
        {
            // The CLI still has its input open and would keep waiting, so it is killed even after
            // the catalog has been read.
            Stop(claude);
        }
    }

    // The agent's own command, wherever its installer put it.
    public static string Executable(CodingAgent agent)
    {
        // No hardcoded home directory: every directory on PATH that was
        // named absolutely, then a conventional one.
        var name = agent.ToString().ToLowerInvariant() + (OperatingSystem.IsWindows() ? ".exe" : "");
        // Only fully qualified PATH entries are tried, so the result never depends on the working
        // directory. An unset PATH leaves only ~/.local/bin.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator).Where(Path.IsPathFullyQualified);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The first existing file wins, in PATH order, with ~/.local/bin last.
        return dirs.Append(Path.Combine(home, ".local", "bin")).Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"Install the {agent} CLI and expose {name} on PATH.");
    }

    /// <summary>
    /// Runs the agent's own login interactively, from the user's home directory. Claude takes "auth
    /// login" and the others take "login". With shell execute the streams are not redirected, so
    /// the user deals with the CLI directly. There is no cancellation: this waits until the CLI
    /// exits.
    /// </summary>
    public static async Task SignIn(CodingAgent agent)
    {
        var psi = new ProcessStartInfo(Executable(agent)) { UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
        if (agent == CodingAgent.Claude) psi.ArgumentList.Add("auth");
        psi.ArgumentList.Add("login");
        using var process = Process.Start(psi)
            ?? throw new IOException($"Could not start {agent} sign-in");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{agent} sign-in did not complete.");
    }

    // The agent's own word that this account is signed in; no credential
    // is ever read or stored by the client.
    public static async Task<bool> SignedIn(CodingAgent agent, CancellationToken token)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (agent == CodingAgent.Grok) return await GrokSession.CheckAuthentication(root, token);
        // Exit code 0 from the status command is the only sign of being signed in.
        return (await Capture(agent, agent == CodingAgent.Codex
            ? new[] { "login", "status" }
            : new[] { "auth", "status" }, root, token)).Code == 0;
    }

    // Every run's environment: the session ticket and every CLAUDE
    // variable are withdrawn, then the caller's additions are applied.
    internal static Process Start(
        CodingAgent agent, IEnumerable<string> args, string cwd,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var psi = EvviLixExe.Psi(Executable(agent), args);
        psi.WorkingDirectory = cwd;
        // The session ticket is removed so the agent never inherits it.
        psi.Environment.Remove("EVVILIX_SESSION_TICKET");
        // The keys are copied to a list first because the environment cannot be changed while it
        // is being enumerated.
        foreach (var key in psi.Environment.Keys
                     .Where(k => k.StartsWith("CLAUDE", StringComparison.OrdinalIgnoreCase)).ToList())
            psi.Environment.Remove(key);
        // Caller additions come after the removals, so a caller can set a CLAUDE variable again on
        // purpose.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            psi.Environment[key] = value;
        return Process.Start(psi) ?? throw new IOException($"Could not start {agent}.");
    }

    internal static void Stop(Process process)
    {
        try
        {
            // Kills the whole tree, so helpers started by the CLI go with it. An exit between the
            // check and the kill is caught below.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited; nothing to reap.
        }
    }

    // Runs the agent for its whole answer and returns its exit status and
    // standard output. Standard error drains in the background so a
    // failing CLI cannot deadlock the pipe; silence while the process
    // keeps running is normal, and cancellation kills the subprocess.
    internal static async Task<(int Code, string Output)> Capture(
        CodingAgent agent, IEnumerable<string> args, string cwd, CancellationToken token)
    {
        using var process = Start(agent, args, cwd);
        using var timeout = token.Register(() => Stop(process));
        // Closing input means a CLI that reads standard input sees it end instead of waiting.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(token);
        var errors = process.StandardError.ReadToEndAsync(token);
        await Task.WhenAll(output, errors, process.WaitForExitAsync(token));
        return (process.ExitCode, await output);
    }

    // Runs the agent on a prompt. emit is called once per readable
    // change while it works, from this thread; approve, when the caller
    // can answer for its user, is shown each action Claude asks about,
    // and may allow or refuse it. Throws when the agent exits, abnormally
    // or with a failure it reported. The subprocess is reaped when this
    // returns or throws, whichever happens.
    public static async Task Run(
        CodingAgent agent, AgentSettings settings, string cwd, string prompt, bool summaryOnly,
        Action<AgentOutput> emit, CancellationToken token,
        IReadOnlyDictionary<string, string>? environment = null, Func<ApprovalRequest, Task<bool>>? approve = null)
    {
        if (agent == CodingAgent.Grok)
        {
            await GrokSession.Run(settings, cwd, prompt, summaryOnly, emit, token, environment, approve);
            return;
        }
        // What the agent may do: read only for a summary, edit in the
        // workspace otherwise.
        var args = agent == CodingAgent.Codex
            ? new List<string>(5) { "exec", "--json", "--skip-git-repo-check", "--sandbox", summaryOnly ? "read-only" : "workspace-write" }
            : new List<string>(6) { "-p", "--verbose", "--output-format", "stream-json", "--permission-mode", summaryOnly ? "plan" : "acceptEdits" };
        // For a Claude summary the built-in tools list is empty, and only MCP servers passed on
        // the command line count. No MCP config is passed for a summary.
        if (summaryOnly && agent == CodingAgent.Claude)
            args.AddRange(["--tools", "", "--strict-mcp-config"]);
        // Only a Claude coding run keeps a two-way channel; summaries and Codex get the prompt
        // once and see their input closed.
        var interactive = agent == CodingAgent.Claude && !summaryOnly;
        if (interactive) args.AddRange(["--input-format", "stream-json", "--permission-prompt-tool", "stdio"]);
        if (summaryOnly && agent == CodingAgent.Codex)
            // Isolate from the user's MCP servers, plugins, apps, and shell
            // commands. The summary result is a typed message, not tool use.
            args.AddRange(["--ignore-user-config", "--ephemeral", "-c", "features.shell_tool=false"]);
        // A coding session also continues a job: serve it this same
        // EvviLix CLI, over its stdio, as this same user's token. Never
        // for a summary — that run reasons over an excerpt it was handed,
        // with no tools and no reach into the store.
        if (!summaryOnly && EvviLixExe.Find() is { } evvilix)
        {
            // The directory of the found executable is put first on PATH, so a plain "evvilix" in
            // the agent's shell resolves to it.
            environment = WithEvviLixOnPath(environment, evvilix);
            if (agent == CodingAgent.Claude)
            {
                args.AddRange([
                    "--mcp-config", JsonSerializer.Serialize(new { mcpServers = new { evvilix = new { command = evvilix, args = new[] { "mcp" } } } }),
                    "--allowedTools", "mcp__evvilix",
                ]);
                // The CLI is allowed through the shell, except for the
                // subcommands an agent must never run.
                args.AddRange(EvviLixShellRules(EvviLixCommands));
                // Each denied subcommand becomes a prefix rule for both shells, for example
                // "Bash(evvilix login*)" and "PowerShell(evvilix login*)".
                args.Add("--disallowedTools");
                args.AddRange(EvviLixShellRules(DeniedEvviLixCommands.Select(c => "evvilix " + c + "*")));
            }
            else
                args.AddRange([
                    "-c", $"mcp_servers.evvilix.command={JsonSerializer.Serialize(evvilix)}",
                    "-c", "mcp_servers.evvilix.args=[\"mcp\"]",
                    // Network access, so a package install or download can
                    // work in the sandbox.
                    "-c", "sandbox_workspace_write.network_access=true",
                ]);
        }
        if (settings.Model.Length > 0)
            args.AddRange(["--model", settings.Model]);
        // For Codex the effort goes in as a -c override with its value serialized as a JSON string
        // literal.
        if (settings.Effort.Length > 0)
            if (agent == CodingAgent.Claude) args.AddRange(["--effort", settings.Effort]);
            else args.AddRange(["-c", $"model_reasoning_effort={JsonSerializer.Serialize(settings.Effort)}"]);
        // Codex reads the prompt from standard input.
        if (agent == CodingAgent.Codex) args.Add("-");

        // A summary run gets none of the caller's environment additions.
        using var process = Start(agent, args, cwd, summaryOnly ? null : environment);
        using var timeout = token.Register(() => Stop(process));
        var errors = process.StandardError.ReadToEndAsync(token);
        // A second task feeds the prompt while this one reads the
        // output: the pipe buffer is small, and a long prompt must not
        // be able to deadlock against an agent that has started
        // printing. With a stream-json channel the prompt goes in as
        // one JSON event and the input is left open, so the agent can
        // hand an approval request back to this process while it works.
        var input = Task.Run(async () =>
        {
            // In interactive mode the input stays open for control responses. Otherwise it is
            // closed after the prompt so the CLI sees the end of its input.
            if (interactive)
            {
                await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
                {
                    type = "user",
                    message = new { role = "user", content = prompt },
                }).AsMemory(), token);
                await process.StandardInput.FlushAsync(token);
            }
            else
            {
                await process.StandardInput.WriteAsync(prompt.AsMemory(), token);
                process.StandardInput.Close();
            }
        }, token);
        var last = ""; // the last error the agent reported in its stream
        try
        {
            while (await process.StandardOutput.ReadLineAsync(token) is { } line)
            {
                // Blank lines are skipped; any other line that is not JSON throws and ends the
                // run.
                if (line.Length == 0) continue;
                using var message = JsonDocument.Parse(line);
                if (interactive && Field(message.RootElement, "type") == "control_request")
                {
                    // The prompt is fully written before an answer goes
                    // down the same pipe.
                    await input;
                    await Answer(process, message.RootElement, approve, token);
                    continue;
                }
                // The result ends the turn, and closing input lets the stream-json CLI exit.
                // Without it the read loop would wait for more output.
                if (interactive && Field(message.RootElement, "type") == "result") process.StandardInput.Close();
                foreach (var item in Decode(agent, message.RootElement))
                {
                    if (item.Kind == "error") last = item.Text;
                    emit(item);
                }
            }
            await process.WaitForExitAsync(token);
            // An error the agent reported fails the run even when it exits with code 0, and its
            // text takes precedence over the exit code.
            if (process.ExitCode != 0 || last.Length > 0)
                throw new InvalidOperationException(last.Length > 0 ? last : $"{agent} exited with code {process.ExitCode}. {(await errors).Trim()}");
            // Awaited last so any exception from the prompt-writing task is still raised.
            await input;
        }
        finally
        {
            Stop(process);
        }
    }

    // Answers one control request from Claude: a tool permission is put
    // to the caller's approval, and anything else is reported as not
    // handled.
    static async Task Answer(
        Process process, JsonElement ev, Func<ApprovalRequest, Task<bool>>? approve, CancellationToken token)
    {
        var id = Field(ev, "request_id");
        var request = ev.GetProperty("request");
        object response;
        if (Field(request, "subtype") == "can_use_tool")
        {
            var tool = Field(request, "tool_name");
            // The input is cloned so it does not depend on the line's JsonDocument, which is
            // disposed once this event has been handled.
            var input = request.TryGetProperty("input", out var given) ? given.Clone() : default;
            // With no input the element stays Undefined. Field then returns "" for every key, so
            // the title and the shell command come out empty instead of throwing.
            var details = input.ValueKind == JsonValueKind.Undefined ? "" : ApprovalRequest.Pretty(input);
            ApprovalRequest ask;
            if (tool is "Bash" or "PowerShell")
                ask = ApprovalRequest.Shell(tool, Field(input, "command"), details);
            else
            {
                var path = Field(input, "file_path");
                // The title uses the file path when there is one, otherwise the display name or
                // tool name plus the description. Trim drops a dangling separator: a tool named
                // WebFetch with no description becomes "WebFetch: " and then "WebFetch".
                var title = path.Length > 0
                    ? tool + " " + path
                    : ((Field(request, "display_name") is { Length: > 0 } name ? name : tool) + ": " + Field(request, "description")).Trim(' ', ':');
                ask = ApprovalRequest.Tool(tool, title, details);
            }
            // With no approval callback every request is refused.
            var allowed = approve != null && await approve(ask);
            // An allow sends the input back unchanged as updatedInput.
            response = new
            {
                subtype = "success",
                request_id = id,
                response = allowed
                    ? (object)new { behavior = "allow", updatedInput = input }
                    : new { behavior = "deny", message = "The operator did not allow this. Do not try to get around it; say what you needed and why." },
            };
        }
        else
            response = new { subtype = "error", request_id = id, error = "EvviLix does not handle " + Field(request, "subtype") };
        await process.StandardInput.WriteLineAsync(
            JsonSerializer.Serialize(new { type = "control_response", response }).AsMemory(), token);
        await process.StandardInput.FlushAsync(token);
    }

    // The CLI's own subcommands that an agent may not run through the
    // shell. `mcp` is not among them: every session here is served
    // through it.
    const string EvviLixCommand = "evvilix *";
    static readonly string[] EvviLixCommands = [EvviLixCommand];
    internal static readonly string[] DeniedEvviLixCommands =
    [
        "login", "logout", "user", "server", "serve", "service", "backup", "depot", "repo", "workspace", "switch", "unlock",
        "branch", "pr", "review", "baseline", "composition", "linked", "compose", "artifact", "tool",
        "thread", "git2evvilix", "forgejo2evvilix",
    ];

    static IEnumerable<string> EvviLixShellRules(IEnumerable<string> patterns)
        => patterns.SelectMany(p => new[] { "Bash(" + p + ")", "PowerShell(" + p + ")" });

    internal static IReadOnlyDictionary<string, string> WithEvviLixOnPath(
        IReadOnlyDictionary<string, string>? environment, string evvilix)
    {
        // A copy is made so the caller's dictionary is never changed. The PATH set here replaces
        // any PATH the caller passed.
        var combined = new Dictionary<string, string>(environment ?? new Dictionary<string, string>());
        var directory = Path.GetDirectoryName(evvilix)!;
        // The new PATH is built from this process's PATH, not from a PATH the caller supplied.
        combined["PATH"] = directory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return combined;
    }

    /// <summary>
    /// Gives "" for a non-object, a missing key or a non-string value, so callers can compare
    /// without null checks.
    /// </summary>
    internal static string Field(this JsonElement obj, string key)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var field) && field.ValueKind == JsonValueKind.String
            ? field.GetString() ?? "" : "";

    // A shell command is a check when it names a known test, build, or
    // lint word.
    const string CheckWords = "test|tests|pytest|jest|vitest|nextest|ctest|clippy|lint|check|build|verify";
    /// <summary>
    /// Matches whole words only, ignoring case: "npm test" and "dotnet build" are checks, while
    /// "contest" and "testing" are not.
    /// </summary>
    public static bool IsVerification(string command)
        => Regex.IsMatch(command, @"\b(" + CheckWords + @")\b", RegexOptions.IgnoreCase);

    static string Command(string command) => IsVerification(command) ? "test" : "command";

    // Turns one output event from an agent into its stored form.
    public static IEnumerable<AgentOutput> Decode(
        CodingAgent agent, JsonElement ev)
    {
        var type = Field(ev, "type");
        if (agent == CodingAgent.Codex && ev.TryGetProperty("item", out var item))
        {
            var kind = Field(item, "type");
            var id = Field(item, "id");
            // Only item.completed counts as finished; a started command has an empty status.
            var done = type == "item.completed";
            if (done && kind == "agent_message")
                yield return new AgentOutput("reply", Field(item, "text"), "", "", "");
            else if (kind == "command_execution")
            {
                var command = Field(item, "command");
                // A numeric exit code decides the status first, so exit 2 is "failed". Without
                // one, only a "failed" status fails.
                var status = !done ? ""
                    : item.TryGetProperty("exit_code", out var exit) && exit.ValueKind == JsonValueKind.Number
                        ? exit.GetInt32() == 0 ? "passed" : "failed"
                        : Field(item, "status") == "failed" ? "failed" : "passed";
                yield return new AgentOutput(Command(command), command, Field(item, "aggregated_output"), id, status);
            }
            else if (kind == "file_change" && done)
                yield return new AgentOutput("files", "File changes",
                    item.ToString(), id, "");
            else if (kind == "mcp_tool_call")
                yield return new AgentOutput("tool", Field(item, "tool"),
                    item.ToString(), id, done ? "done" : "");
            else if (kind == "todo_list" && item.TryGetProperty("items", out var steps)
                && steps.ValueKind == JsonValueKind.Array)
                yield return new AgentOutput("plan", Plan(steps.EnumerateArray()
                    .Select(t => (Field(t, "text"), t.TryGetProperty("completed", out var d) && d.ValueKind == JsonValueKind.True ? "completed" : "pending"))), "", id, "");
        }
        if (agent == CodingAgent.Claude && ev.TryGetProperty("message", out var message)
            && message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("content", out var parts)
            && parts.ValueKind == JsonValueKind.Array)
        {
            foreach (var part in parts.EnumerateArray())
            {
                switch (Field(part, "type"))
                {
                    case "text":
                        yield return new AgentOutput("reply", Field(part, "text"), "", "", "");
                        break;
                    case "tool_use":
                        // GetProperty throws if a tool_use part has no input.
                        var input = part.GetProperty("input");
                        var tool = Field(part, "name");
                        if (tool is "Bash" or "PowerShell" && Field(input, "command") is { Length: > 0 } shell)
                            yield return new AgentOutput(Command(shell), shell, "", Field(part, "id"), "");
                        else if (tool == "TodoWrite" && input.TryGetProperty("todos", out var todos)
                            && todos.ValueKind == JsonValueKind.Array)
                            yield return new AgentOutput("plan", Plan(
                                todos.EnumerateArray().Select(t => (Field(t, "content"), Field(t, "status")))), "", Field(part, "id"), "");
                        else
                            yield return new AgentOutput("tool", Field(input, "file_path") is { Length: > 0 } path ? tool + " " + path : tool, input.ToString(), Field(part, "id"), "");
                        break;
                    case "tool_result":
                        var failed = part.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True;
                        // String content is used as it is; array or object content is kept as its
                        // raw JSON text.
                        var result = part.TryGetProperty("content", out var content)
                            ? content.ValueKind == JsonValueKind.String ? content.GetString() ?? "" : content.ToString()
                            : "";
                        yield return new AgentOutput("result", "Tool result", result, Field(part, "tool_use_id"), failed ? "failed" : "passed");
                        break;
                }
            }
        }
        // A result that reports failure: Codex says this one way, Claude says
        // another.
        if (type == "turn.failed" || type == "error" || (type == "result" && ev.TryGetProperty("is_error", out var errorFlag) && errorFlag.ValueKind == JsonValueKind.True))
            yield return new AgentOutput("error", Field(ev, "result") is { Length: > 0 } text ? text : ev.ToString(), "", "", "");
    }

    // The plan as the user reads it: one line per step with its mark for
    // where the work stands; blank steps are not text worth showing.
    internal static string Plan(IEnumerable<(string Text, string State)> steps)
        => string.Join('\n', steps.Where(s => s.Text.Length > 0).Select(s =>
            { var m = s.State switch { "completed" => "[x] ", "in_progress" => "[~] ", _ => "[ ] " };
              // Line endings inside a step become spaces so each step stays on one line. For
              // example ("Write tests", "in_progress") becomes "[~] Write tests", and an unknown
              // state is shown as "[ ] ".
              return m + s.Text.ReplaceLineEndings(" "); }));

    // An output event as one line for the status display. Command output
    // and tool bodies never appear in the display.
    public static string Activity(AgentOutput output) => output.Kind switch
    {
        "reply" or "chunk" => "Writing a reply",
        "test" => output.Outcome.Length > 0 ? "Tests " + output.Outcome : "Running tests",
        "command" => output.Outcome.Length > 0 ? "Reviewing command output" : "Running a command",
        "files" => "Editing files",
        "plan" => "Updating its plan",
        "tool" when output.Text.StartsWith("Edit", StringComparison.Ordinal)
                    || output.Text.StartsWith("Write", StringComparison.Ordinal)
                    || output.Text.StartsWith("MultiEdit", StringComparison.Ordinal)
            => "Editing " + Path.GetFileName(output.Text[(output.Text.IndexOf(' ') + 1)..]),
        "tool" => output.Text,
        "permission" => "Waiting for permission",
        "error" => "Failed",
        _ => "Working",
    };
}
