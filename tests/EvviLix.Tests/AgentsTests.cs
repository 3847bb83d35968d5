using System.Runtime.CompilerServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;
using EvviLix.UI.Views;

namespace EvviLix.Tests;

/// <summary>Coding-agent chats against the stand-in server and the stand-in agent programs (stubs/agents, put on PATH).</summary>
public class AgentsTests
{
    static AgentsTests()
    {
        // CallerFilePath gives this file's path at build time: from
        // tests/EvviLix.Tests/AgentsTests.cs, three ".." steps reach the folder above tests, which
        // holds stubs/agents.
        var agents = Path.GetFullPath(Path.Combine(Source(), "..", "..", "..", "stubs", "agents"));
        Environment.SetEnvironmentVariable("PATH", agents + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    static string Source([CallerFilePath] string path = "") => path;

    /// <summary>
    /// Each use starts its own two-minute limit.
    /// </summary>
    static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token;

    /// <summary>The stand-in with //demo/app holding notes.txt ("first") on main, and a workspace of it.</summary>
    static async Task<(StandIn S, ServerClient Server, AgentClient Local, AgentWorkspace Ws)> Workspace()
    {
        var s = new StandIn();
        var (server, _) = await s.SignIn();
        await server.DepotCreate("demo", "");
        await server.RepoCreate("//demo/app");
        var local = new AgentClient(server);
        var root = Directory.CreateTempSubdirectory("evvilix-ws").FullName;
        var ws = await local.WorkspaceCreate(root, s.Url, "//demo/app", "main", "app");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "first\n");
        await local.Add(root, ["notes.txt"]);
        await local.Submit(root, "Notes");
        return (s, server, local, ws);
    }

    /// <summary>Answers the chat's next approval as the person would, once the agent asks.</summary>
    static async Task Answer(WorkspaceChats chats, WorkspaceChat chat, ApprovalChoice choice)
    {
        // 1200 checks 50 ms apart give the agent about a minute to ask.
        for (var i = 0; i < 1200; i++)
        {
            // Entries grow while the agent runs, so a copy of them is searched.
            if (chat.Entries.ToArray().FirstOrDefault(e => e is not null && chats.AwaitingApproval(e)) is { } asked)
            {
                chats.Decide(asked, choice);
                return;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("The agent asked for no approval");
    }

    /// <summary>Runs a background pass; one that the start's own pass is running meanwhile is skipped (false) and run again.</summary>
    static async Task Pass(ShellViewModel vm)
    {
        // Up to 100 tries 100 ms apart, about ten seconds, while a pass is skipped.
        for (var i = 0; i < 100 && !await vm.RefreshInBackground(true); i++) await Task.Delay(100);
    }

    static string Marker(string agent) =>
        Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "evvilix-stand-in-agents", agent);

    [AvaloniaFact]
    public async Task ConnectingAnAgentSignsItInListsItsModelsAndStartsAChat()
    {
        var (s, server, local, ws) = await Workspace();
        using var _ = s;
        // No earlier test need have signed an agent in, so the marker's folder may not exist yet.
        if (File.Exists(Marker("codex"))) File.Delete(Marker("codex"));
        var chats = new WorkspaceChats(ws, server, local);
        // Without the marker the agent counts as signed out.
        Assert.False(await CodingAgents.SignedIn(CodingAgent.Codex, Soon));

        await AgentNavigator.ConnectAgent(new Window(), chats, CodingAgent.Codex);
        Assert.True(chats.SignedIn[CodingAgent.Codex]);
        Assert.Equal([CodingAgent.Codex], chats.Preferences.Connected);
        // Hidden models are left out; each lists its own efforts.
        var models = await CodingAgents.Models(CodingAgent.Codex, ws.Root, Soon);
        Assert.Equal(["gpt-5-codex", "gpt-5"], models.Select(m => m.Name));
        Assert.Contains("minimal", models[1].Efforts);
        await CodingAgents.SignIn(CodingAgent.Claude);
        Assert.Equal("default", (await CodingAgents.Models(CodingAgent.Claude, ws.Root, Soon))[0].Name);
        await CodingAgents.SignIn(CodingAgent.Grok);
        Assert.Equal(["low", "medium", "high"], (await CodingAgents.Models(CodingAgent.Grok, ws.Root, Soon))[1].Efforts);

        chats.SetSerial(true);
        await AgentNavigator.NewChat(new Window(), chats);
        var chat = Assert.Single(chats.Chats);
        Assert.Equal([CodingAgent.Codex], chat.Participants.Keys);
        Assert.Equal(ChatStatus.None, chats.Status(chat));
        chats.Archive(chat);
        chats.Reactivate(chat);
        // What the navigator keeps is read back by the next session of the same workspace.
        var again = new WorkspaceChats(ws, server, local);
        // The serial setting and archive history are stored with the workspace and read back by a
        // new session.
        Assert.True(again.Serial);
        Assert.False(Assert.Single(again.Chats).IsArchived);
        Assert.Equal(["Archived.", "Reactivated."], again.Chats[0].Entries.Select(e => e.Text));
    }

    [Fact]
    public async Task ACodingChatAsksOnceEditsItsThreadAndIsMergedIntoMain()
    {
        var (s, server, local, ws) = await Workspace();
        using var _ = s;
        await CodingAgents.SignIn(CodingAgent.Claude);
        var chats = new WorkspaceChats(ws, server, local);
        var chat = chats.Create("", [CodingAgent.Claude]);
        // Answering runs alongside the send, because the send finishes only after the approval is
        // decided.
        var asked = Answer(chats, chat, ApprovalChoice.AllowOnce);
        await chats.Send(chat, [CodingAgent.Claude], "Please add the line \"second\" to notes.txt", Soon);
        await asked;

        Assert.Equal("Ready for review", chat.State);
        Assert.StartsWith("threads/please-add-the-line-second-to-notes-txt-", chat.Checkout.Branch);
        Assert.Equal("first\nsecond\n", File.ReadAllText(Path.Combine(chat.Checkout.Root, "notes.txt")));
        // The agent works in the chat's own checkout; the workspace is unchanged until the chat is
        // merged.
        Assert.Equal("first\n", File.ReadAllText(Path.Combine(ws.Root, "notes.txt")));
        Assert.Equal("allowed", Assert.Single(chat.Entries, e => e.Kind == "approval").Outcome);
        Assert.Contains("+second", Assert.Single(chat.Entries, e => e.Kind == "diff").Detail);

        await chats.Integrate(chat, automatic: false);
        Assert.Equal("Merged", chat.State);
        var main = await server.Manifest("//demo/app", "main");
        Assert.Equal("first\nsecond\n", Encoding.UTF8.GetString(await server.Blob(main.Files.Single().Blob)));
    }

    [Fact]
    public async Task AChatIsFiledAsAnIssueThatItsDraftDescribes()
    {
        var (s, server, local, ws) = await Workspace();
        using var _ = s;
        await CodingAgents.SignIn(CodingAgent.Codex);
        var chats = new WorkspaceChats(ws, server, local);
        var chat = chats.Create("", [CodingAgent.Codex]);
        await chats.Send(chat, [CodingAgent.Codex], "Fix the notes: add the line \"second\" to notes.txt", Soon);
        var draft = await chats.SummarizeAsIssue(chat, Soon);
        // The title is the message itself; the body is taken from the draft and checked on its own
        // below.
        Assert.Equal(new IssueDraft("bug", "Fix the notes: add the line \"second\" to notes.txt", draft!.Body), draft);
        Assert.Contains("- `notes.txt`", draft.Body);
        var issue = await chats.FileAsIssue(chat, draft);
        Assert.Equal(issue.Number, chat.Item);
        var filed = await server.Item(issue.Number);
        Assert.Equal(("bug", "//demo/app"), (filed.Kind, filed.Scope));
        Assert.EndsWith($"_Filed from the EvviLix chat \"{chat.Title}\" (branch {chat.Checkout.Branch})._", filed.Body);
    }

    [Fact]
    public async Task AnIssueSentToAnAgentGetsItsWorkReportedAndMovesToReadyForReview()
    {
        var (s, server, local, ws) = await Workspace();
        using var _ = s;
        await CodingAgents.SignIn(CodingAgent.Codex);
        var item = await server.ItemCreate(new ItemEdit { Kind = "task", Title = "More notes", Body = "Please add the line \"third\" to notes.txt." });
        var chats = new WorkspaceChats(ws, server, local);
        var chat = TicketAgentSync.For(chats, server).Start(item, CodingAgent.Codex, false, new AgentSettings("gpt-5", "low"), false);
        Assert.Equal((item.Number, "gpt-5"), (chat.Item, chat.Participants[CodingAgent.Codex].Model));
        var brief = TicketAgentSync.Brief(item, "Keep it short.", true);
        Assert.Contains("Additional instructions:\nKeep it short.", brief);
        await chats.Send(chat, [CodingAgent.Codex], brief, Soon);
        Assert.Equal("first\nthird\n", File.ReadAllText(Path.Combine(chat.Checkout.Root, "notes.txt")));
        var ticket = item;
        // The ticket's state changes after the run returns, so it is polled for up to about ten
        // seconds.
        for (var i = 0; i < 100 && ticket.State != "Ready for Review"; i++)
        {
            await Task.Delay(100);
            ticket = await server.Item(item.Number);
        }
        Assert.Equal("Ready for Review", ticket.State);
        var report = Assert.Single(ticket.Comments).Text;
        Assert.Contains("Changed `notes.txt`", report);
        Assert.Contains("**Codex**: Added the line \"third\" to notes.txt", report);
    }

    [Fact]
    public async Task AnAgentAskedToResolveAPullRequestsConflictsMergesMainIntoItsThread()
    {
        var (s, server, local, ws) = await Workspace();
        using var _ = s;
        await CodingAgents.SignIn(CodingAgent.Claude);
        var chats = new WorkspaceChats(ws, server, local);
        var chat = chats.Create("Second", [CodingAgent.Claude]);
        var asked = Answer(chats, chat, ApprovalChoice.AllowOnce);
        await chats.Send(chat, [CodingAgent.Claude], "add the line \"second\" to notes.txt", Soon);
        await asked;
        var pr = (await chats.PrepareReview(chat))!;
        // Main changes the same place meanwhile.
        File.AppendAllText(Path.Combine(ws.Root, "notes.txt"), "other\n");
        await local.Submit(ws.Root, "Other");
        pr = await server.PrStatus(pr.Number);
        Assert.False(pr.Mergeable);

        // As the pull request's "Ask the agent to resolve": the evvilix commands it names need no approval.
        await chats.Send(chat, [CodingAgent.Claude], UI.Shell.ShellViewModel.ResolvePrompt(await server.Review(pr.Number), pr), Soon);
        Assert.Equal("Ready for review", chat.State);
        // Only the first run asked; resolving asked nothing.
        Assert.Single(chat.Entries, e => e.Kind == "approval");
        // The thread's line stays first, main's follows.
        Assert.Equal("first\nsecond\nother\n", File.ReadAllText(Path.Combine(chat.Checkout.Root, "notes.txt")));
        Assert.True((await server.PrStatus(pr.Number)).Mergeable);
        await chats.Integrate(chat, automatic: false);
        var main = await server.Manifest("//demo/app", "main");
        Assert.Equal("first\nsecond\nother\n", Encoding.UTF8.GetString(await server.Blob(main.Files.Single().Blob)));
    }

    [Fact]
    public async Task ADeniedCommandChangesNothingAlwaysAllowIsNotAskedAgainAndAutoMergeMerges()
    {
        var (s, server, local, ws) = await Workspace();
        using var _ = s;
        await CodingAgents.SignIn(CodingAgent.Claude);
        var chats = new WorkspaceChats(ws, server, local);
        var chat = chats.Create("Notes", [CodingAgent.Claude]);

        var denied = Answer(chats, chat, ApprovalChoice.Deny);
        await chats.Send(chat, [CodingAgent.Claude], "add the line \"x\" to notes.txt", Soon);
        await denied;
        Assert.Equal("Waiting for input", chat.State);
        // A denied command leaves the checkout unchanged and the chat waiting.
        Assert.Equal("first\n", File.ReadAllText(Path.Combine(chat.Checkout.Root, "notes.txt")));

        var always = Answer(chats, chat, ApprovalChoice.AlwaysAllow);
        await chats.Send(chat, [CodingAgent.Claude], "add the line \"y\" to notes.txt", Soon);
        await always;
        // Always allow is remembered per tool and command, so the third run asks nothing.
        Assert.Equal(["Bash:printf"], chat.AlwaysAllow);
        Assert.Equal("Ready for review", chat.State);
        chats.SetAutoMerge(chat, true);
        await chats.Send(chat, [CodingAgent.Claude], "add the line \"z\" to notes.txt", Soon);
        // Only two approvals were recorded; the third run was not asked.
        Assert.Equal(["denied", "always"], chat.Entries.Where(e => e.Kind == "approval").Select(e => e.Outcome));
        Assert.Equal("Merged", chat.State);
        var main = await server.Manifest("//demo/app", "main");
        Assert.Equal("first\ny\nz\n", Encoding.UTF8.GetString(await server.Blob(main.Files.Single().Blob)));
    }

    [Fact]
    public async Task StoppingARunThatWaitsForApprovalLeavesTheChatStoppedAndUnchanged()
    {
        var (s, server, local, ws) = await Workspace();
        using var _ = s;
        await CodingAgents.SignIn(CodingAgent.Claude);
        var chats = new WorkspaceChats(ws, server, local);
        var chat = chats.Create("Stop", [CodingAgent.Claude]);
        using var stop = new CancellationTokenSource();
        var run = chats.Send(chat, [CodingAgent.Claude], "add the line \"x\" to notes.txt", stop.Token);
        while (!run.IsCompleted && !chat.Entries.ToArray().Any(e => e is not null && chats.AwaitingApproval(e))) await Task.Delay(50);
        Assert.Equal(ChatStatus.NeedsApproval, chats.Status(chat));
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(ChatStatus.Paused, chats.Status(chat));
        Assert.Equal("Stopped", chat.State);
        Assert.Equal("first\n", File.ReadAllText(Path.Combine(chat.Checkout.Root, "notes.txt")));
        // Stopping leaves the pending approval undecided.
        Assert.Equal("", Assert.Single(chat.Entries, e => e.Kind == "approval").Outcome);
    }

    [Fact]
    public async Task GrokRunsAPlainEvviLixCommandUnaskedAndAsksForAnyOther()
    {
        await CodingAgents.SignIn(CodingAgent.Grok);
        var dir = Directory.CreateTempSubdirectory("evvilix-grok").FullName;
        var asked = new List<string>();
        async Task<string> Turn(string message, bool allow)
        {
            var text = new StringBuilder();
            await CodingAgents.Run(CodingAgent.Grok, new AgentSettings("grok-4", "high"), dir,
                "Conversation so far (latest message last):\nOperator: " + message, false,
                o => { if (o.Kind == "chunk") text.Append(o.Text); }, Soon, new Dictionary<string, string>(),
                r => { asked.Add(r.Subject); return Task.FromResult(allow); });
            return text.ToString();
        }
        // A plain evvilix command runs without asking.
        Assert.EndsWith("EVVILIX_READY_FOR_REVIEW", await Turn("run `evvilix ws-call GET /hello`", false));
        Assert.Empty(asked);
        // Chaining another command onto evvilix makes it ask, and refusing keeps x from being
        // created.
        Assert.Contains("did not allow", await Turn("run `evvilix ws-call GET /hello; touch x`", false));
        Assert.Contains("did not allow", await Turn("run `evvilix login`", false));
        Assert.Equal(["execute: evvilix ws-call GET /hello; touch x", "execute: evvilix login"], asked);
        Assert.False(File.Exists(Path.Combine(dir, "x")));
    }

    [Fact]
    public async Task AnIssueDescriptionIsEnhancedByAnAgent()
    {
        await CodingAgents.SignIn(CodingAgent.Claude);
        var text = await IssueEnhancer.Enhance(CodingAgent.Claude, new AgentSettings(), "bug", "Saving crashes",
            "Saving a large file crashes the editor. ![trace](attachment:1)", Soon);
        Assert.StartsWith("## Problem\nSaving a large file crashes the editor.", text);
        Assert.Contains("## Steps to reproduce", text);
        Assert.Contains("![trace](attachment:1)", text);
        Assert.DoesNotContain("```", text);
    }

    [Fact]
    public async Task TheEnhancerUnwrapsOnlyAWholeFenceAndKeepsDroppedAttachments()
    {
        // Runner is static and shared, so it is put back even when an assertion fails.
        var before = IssueEnhancer.Runner;
        try
        {
            // A whole fenced answer is unwrapped, and attachments it dropped are added back, one
            // per line.
            IssueEnhancer.Runner = (_, _, _, _) => Task.FromResult("```md\n## Goal\nFaster saves\n```\n");
            Assert.Equal("## Goal\nFaster saves\n\n![a](attachment:1)\n[b](attachment:2)",
                await IssueEnhancer.Enhance(CodingAgent.Codex, new AgentSettings(), "", "Save", "slow ![a](attachment:1) [b](attachment:2)", Soon));
            // A fence that is not the whole answer is kept as written.
            IssueEnhancer.Runner = (_, _, _, _) => Task.FromResult("Here it is:\n```\n## Goal\n```");
            Assert.Equal("Here it is:\n```\n## Goal\n```", await IssueEnhancer.Enhance(CodingAgent.Codex, new AgentSettings(), "", "Save", "slow", Soon));
            // An answer that is empty once unwrapped is refused.
            IssueEnhancer.Runner = (_, _, _, _) => Task.FromResult("```\n\n```");
            await Assert.ThrowsAsync<InvalidDataException>(() => IssueEnhancer.Enhance(CodingAgent.Codex, new AgentSettings(), "", "Save", "slow", Soon));
        }
        finally { IssueEnhancer.Runner = before; }
    }

    [AvaloniaFact]
    public async Task ASubmittedFileChangeIsSummarizedByTheChosenAgent()
    {
        var (s, server, _, ws) = await Workspace();
        using var _ = s;
        await CodingAgents.SignIn(CodingAgent.Codex);
        var (_, hello) = await s.SignIn();
        var vm = new ShellViewModel(server, hello);
        // Start runs a pass of its own; Pass retries until its own pass is not skipped.
        await vm.Start();
        var chats = AgentNavigator.Session(vm, ws);
        // With no summarizer chosen, the background pass asks no agent.
        await Pass(vm);
        Assert.Equal("", chats.SummaryStatus);
        chats.Preferences.Summarizer = CodingAgent.Codex;
        await Pass(vm);
        Assert.Equal("Summarized notes.txt at @1", chats.SummaryStatus);
        // The stored summary of change 1 is what the chosen agent wrote.
        Assert.Equal("Adds notes.txt: 1 line added, 0 removed.", (await server.ChangeDiff(1)).Single().Summary);
        // Nothing is left to claim.
        Assert.Null(await server.ClaimFileSummary("//demo/app"));
    }
}
