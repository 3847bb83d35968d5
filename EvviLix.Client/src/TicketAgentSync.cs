using System.Runtime.CompilerServices;
using System.Text;

namespace EvviLix.Client;

/// <summary>
/// Ties tickets to agent chats: a chat started from a ticket (or filed as one) reports each
/// finished turn to the ticket as a comment, and moves the ticket along: active while the agent
/// works, Ready for Review when it says the work is done, resolved once it is merged, with the
/// merge linked.
/// </summary>
public sealed class TicketAgentSync
{
	static readonly ConditionalWeakTable<WorkspaceChats, TicketAgentSync> All = new();

	readonly WorkspaceChats chats;
	readonly ServerClient server;
	readonly object gate = new();
	bool syncing, again;

	TicketAgentSync(WorkspaceChats chats, ServerClient server)
	{
		this.chats = chats;
		this.server = server;
		chats.Changed += () => _ = Sync();
	}

	/// <summary>The one sync of a chat store; the first call starts it watching.</summary>
	public static TicketAgentSync For(WorkspaceChats chats, ServerClient server) =>
		All.GetValue(chats, c => new TicketAgentSync(c, server));

	/// <summary>A new chat for the ticket with the chosen agent and settings, linked to the ticket.</summary>
	public WorkspaceChat Start(WorkItem item, CodingAgent agent, bool proof, AgentSettings settings, bool autoApprove)
	{
		var chat = chats.Create($"#{item.Number} {item.Title}", [agent]);
		chat.Participants[agent] = settings;
		chat.Item = item.Number;
		chat.ProofOfWork = proof;
		chat.ItemSynced = chat.Entries.Count;
		chat.ItemState = chat.State;
		chats.Save(chat);
		if (autoApprove) chats.SetAutoApprove(chat, true);
		return chat;
	}

	/// <summary>The first prompt: the ticket as written, the operator's additions, and the proof asked for.</summary>
	public static string Brief(WorkItem item, string instructions, bool proof)
	{
		var text = new StringBuilder();
		text.Append($"Work on issue #{item.Number}: {item.Title}\n");
		text.Append($"Kind: {item.Kind}" + (item.Severity.Length > 0 ? $" · severity {item.Severity}" : "")
			+ (item.Labels.Count > 0 ? " · labels " + string.Join(", ", item.Labels) : "")
			+ (item.Scope.Length > 0 ? " · repository " + item.Scope : "") + "\n\n");
		text.Append(item.Body.Trim().Length > 0 ? item.Body.Trim() : "(The ticket has no description.)").Append("\n\n");
		if (item.Attachments is { Count: > 0 } attachments)
			text.Append("Attachments (read them with item_attachment): ")
				.Append(string.Join(", ", attachments.Select(a => $"{a.Name} (attachment:{a.Id})"))).Append("\n\n");
		// The latest discussion only: older comments are on the ticket (show_item).
		foreach (var comment in item.Comments.TakeLast(5))
			text.Append($"Comment by {comment.User}: {comment.Text.Trim()}\n\n");
		if (instructions.Trim().Length > 0)
			text.Append("Additional instructions:\n").Append(instructions.Trim()).Append("\n\n");
		if (proof)
			text.Append($"When the work is done, provide proof of work (screenshots, test output or data) and attach it to issue #{item.Number}.\n\n");
		text.Append("Your progress is posted to the ticket after each turn.");
		return text.ToString();
	}

	/// <summary>One pass over the linked chats. Changes during a pass run it once more after it.</summary>
	async Task Sync()
	{
		lock (gate)
		{
			if (syncing) { again = true; return; }
			syncing = true;
		}
		try
		{
			while (true)
			{
				lock (gate) again = false;
				foreach (var chat in chats.Chats.Where(c => c.Item != null).ToList())
				{
					try { await Sync(chat); }
					// Offline or refused: the same lines go with the next change.
					catch (Exception e) when (e is EvviLixException or HttpRequestException or IOException or TaskCanceledException) { }
				}
				lock (gate)
					if (!again) { syncing = false; return; }
			}
		}
		catch
		{
			lock (gate) syncing = false;
			throw;
		}
	}

	async Task Sync(WorkspaceChat chat)
	{
		var number = chat.Item!.Value;
		var running = chats.IsRunning(chat);
		var edit = new ItemEdit();
		int synced;
		string state;
		if (running)
		{
			// While a turn runs only the state moves; its entries are reported when it ends.
			if (chat.ItemState == "Working") return;
			(synced, state) = (chat.ItemSynced, "Working");
			edit.State = "active";
		}
		else
		{
			(synced, state) = (chat.Entries.Count, chat.State);
			var lines = chat.Entries.Skip(chat.ItemSynced).Select(Line).OfType<string>().ToList();
			if (lines.Count > 0)
				edit.Comment = $"Agent chat \"{chat.Title}\" ({string.Join(", ", chat.Participants.Keys)}):\n\n" + string.Join("\n\n", lines);
			if (state != chat.ItemState)
			{
				edit.State = state switch { "Ready for review" => "Ready for Review", "Merged" => "resolved", _ => "active" };
				if (state == "Merged" && chat.Merged is { } merged) edit.AddChanges = [merged];
			}
			if (synced == chat.ItemSynced && edit.State == null) return;
		}
		if (edit.Comment != null || edit.State != null)
			await server.ItemUpdate(number, edit);
		chat.ItemSynced = synced;
		chat.ItemState = state;
		// A running chat is saved by its own turn: saving it here too would read its entries while
		// the agent adds to them.
		if (!running) chats.Save(chat);
	}

	/// <summary>What a ticket reader wants from an entry: the conversation, test results and outcomes.</summary>
	static string? Line(ChatEntry e)
	{
		static string Cut(string s) => s.Length > 4000 ? s[..4000] + "…" : s;
		return e.Kind switch
		{
			"message" when e.Author == "Operator" => "> " + Cut(e.Text.Trim()).Replace("\n", "\n> "),
			"reply" when e.Text.Trim().Length > 0 => $"**{e.Author}**: " + Cut(e.Text.Trim()),
			"test" when e.Outcome.Length > 0 => $"Test `{e.Text}`: {e.Outcome}",
			"diff" => $"Changed `{e.Text}`",
			"merge" or "conflict" or "error" => "_" + e.Text + "_",
			_ => null
		};
	}
}
