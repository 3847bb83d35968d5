# Shared by the stand-ins for the coding-agent CLIs (claude, codex, grok beside this file): the
# services behind those programs cannot be had here, so each stand-in speaks its program's protocol
# (client-and-hosts.md 2c) and takes its answer from the prompt it was given, through this module.
#   - A coding turn reads the operator's latest message. "add the line "TEXT" to FILE" becomes one
#     shell command (printf 'TEXT\n' >> FILE); "run `CMD`" runs CMD; a request naming `evvilix merge B`
#     (the app's "ask an agent to resolve") runs it, edits each conflicted file to keep both sides'
#     lines, marks it resolved with `evvilix resolve --merged` and runs the `evvilix submit -m` it names.
#     Each stand-in asks for the commands its protocol asks about, runs them in its working directory
#     when allowed, and reports; a finished request ends with EVVILIX_READY_FOR_REVIEW. Anything else
#     is answered by saying what was understood and what it can carry out.
#   - A summary turn (no tools) answers the three prompts the app sends: an issue description to
#     enhance, a chat to turn into an issue, one file change to summarize.
# Sign-in is a marker file per program under $XDG_CONFIG_HOME (or ~/.config)/evvilix-stand-in-agents;
# `login` writes it, `logout` removes it, and a run or status check without it fails.
import json
import os
import re
import shlex
import subprocess
import sys

READY = "EVVILIX_READY_FOR_REVIEW"


def _marker(agent):
    base = os.environ.get("XDG_CONFIG_HOME") or os.path.join(os.path.expanduser("~"), ".config")
    return os.path.join(base, "evvilix-stand-in-agents", agent)


def signed_in(agent):
    return os.path.exists(_marker(agent))


def sign_in(agent):
    os.makedirs(os.path.dirname(_marker(agent)), exist_ok=True)
    with open(_marker(agent), "w") as f:
        f.write(os.environ.get("USER", "user") + "\n")
    print(f"Signed in to the {agent} stand-in as {os.environ.get('USER', 'user')}.")
    return 0


def sign_out(agent):
    if os.path.exists(_marker(agent)):
        os.remove(_marker(agent))
    return 0


def out(obj):
    sys.stdout.write(json.dumps(obj) + "\n")
    sys.stdout.flush()


# ---- coding turns ----------------------------------------------------------------------------

def latest_message(prompt):
    """The operator's latest message in a coding prompt ("Operator: ..." or "Operator → X: ..."), else the prompt."""
    marker = "Conversation so far (latest message last):\n"
    talk = prompt.split(marker, 1)[1] if marker in prompt else prompt
    found = [m.end() for m in re.finditer(r"(?m)^Operator(?: → [^:\n]*)?: ", talk)]
    return talk[found[-1]:].strip() if found else talk.strip()


class Step:
    """One thing a turn does: a shell command, or an edit of one file in the checkout."""

    def __init__(self, kind, command="", path="", ok=(0,)):
        self.kind, self.command, self.path, self.ok = kind, command, path, ok


def keep_both(text):
    """A file with conflict markers, each conflict resolved by keeping our lines, then theirs that differ."""
    out, ours, theirs, side = [], [], [], None
    for line in text.splitlines(keepends=True):
        if line.startswith("<<<<<<< "):
            side, ours, theirs = "ours", [], []
        elif line.startswith("=======") and side == "ours":
            side = "theirs"
        elif line.startswith(">>>>>>> ") and side == "theirs":
            out += ours + [t for t in theirs if t not in ours]
            side = None
        else:
            (ours if side == "ours" else theirs if side == "theirs" else out).append(line)
    return "".join(out)


class Plan:
    """What a coding turn does, read from the operator's message: an opening line, the steps (a generator
    that is sent each step's (exit code, output)), and the closing lines for when every step ran, one
    failed, or one was refused."""

    def __init__(self, message, cwd):
        self.cwd = cwd
        self.files = []
        self.script = None
        add = re.search(r"""\b(?:add|append)\s+(?:a\s+|the\s+)?(?:line\s+)?["“'](.+?)["”']\s+(?:to|at the end of)\s+(?:the\s+file\s+|file\s+)?`?([\w./-]*[\w/-])`?(?=[\s.,;!?]|$)""", message, re.I)
        merge = re.search(r"`(evvilix merge [^`]+)`", message)
        run = re.search(r"\brun\s+`([^`]+)`", message, re.I)
        self.failed = "A step failed, so the work is not finished: see its output above."
        self.denied = "You did not allow that, so I changed nothing. Tell me how you want it done instead."
        if merge:
            submit = re.search(r"`(evvilix submit -m [^`]+)`", message)
            self.opening = f"I'll run `{merge.group(1)}`, keep both sides' lines where they conflict, and submit the merge."
            self.script = lambda: self.resolve(merge.group(1), submit.group(1) if submit else None)
        elif add:
            line, path = add.group(1), add.group(2)
            self.files = [path]
            command = f"printf '%s\\n' {shlex.quote(line)} >> {shlex.quote(path)}"
            self.opening = f"I'll add the line \"{line}\" to {path}."
            self.done = f"Added the line \"{line}\" to {path}; the change is in this thread checkout.\n{READY}"
            self.script = lambda: iter([Step("shell", command)])
        elif run:
            command = run.group(1).strip()
            self.opening = f"I'll run `{command}`."
            self.done = f"Ran `{command}`.\n{READY}"
            self.script = lambda: iter([Step("shell", command)])
        else:
            self.opening = ("I read your message as: \"" + " ".join(message.split())[:300] + "\". "
                            "I change files when you ask, for example: add the line \"hello\" to notes.txt.")

    def resolve(self, merge, submit):
        yield Step("shell", merge, ok=(0, 3))
        code, listed = yield Step("shell", "evvilix resolve")
        paths = [l.strip() for l in listed.splitlines() if l.strip()]
        for path in paths:
            self.files.append(path)
            yield Step("edit", path=path)
            yield Step("shell", f"evvilix resolve --merged {shlex.quote(path)}")
        submitted = ""
        if submit:
            code, submitted = yield Step("shell", submit)
        self.done = (f"Ran `{merge}` and resolved {len(paths)} conflict{'s' if len(paths) != 1 else ''}"
                     + (" (" + ", ".join(paths) + ") by keeping both sides' lines" if paths else "")
                     + (f". {submitted.strip()}" if submitted.strip() else "") + f".\n{READY}")

    def steps(self):
        """Drives the steps: yields each Step; the caller sends back (code, output) of each."""
        if self.script is None:
            return
        gen = self.script()
        result = None
        while True:
            try:
                step = gen.send(result) if hasattr(gen, "send") else next(gen)
            except StopIteration:
                return
            result = yield step

    def run(self, step):
        if step.kind == "edit":
            file = os.path.join(self.cwd, step.path)
            with open(file) as f:
                text = f.read()
            with open(file, "w") as f:
                f.write(keep_both(text))
            return 0, ""
        r = subprocess.run(["bash", "-c", step.command], cwd=self.cwd, stdin=subprocess.DEVNULL, capture_output=True, text=True)
        return r.returncode, (r.stdout + r.stderr)


# ---- summary turns ---------------------------------------------------------------------------

def summary_reply(prompt):
    if prompt.startswith("You are helping write a work item"):
        title = re.search(r"(?m)^Title: (.*)$", prompt)
        body = re.search(r"Current description:\n<<<\n(.*)\n>>>\s*\Z", prompt, re.S)
        title = title.group(1).strip() if title else ""
        body = body.group(1).strip() if body else ""
        kind = re.search(r"description of this (.+?) into", prompt)
        bug = kind is not None and kind.group(1) == "bug"
        first = re.split(r"(?<=[.!?])\s", body, 1)[0] if body else title
        text = [f"## {'Problem' if bug else 'Goal'}", first or title, "", "## Details", body or title]
        if bug:
            text += ["", "## Steps to reproduce", "1. " + (title or first), "", "## Expected versus actual",
                     "Expected: " + (title or first) + " works.", "Actual: it does not."]
        text += ["", "## Acceptance criteria", f"- [ ] {title or first}", "- [ ] Covered by a test", "",
                 "## Open questions", "- None so far."]
        # Fenced whole, as a model sometimes answers: the app unwraps it.
        return "```markdown\n" + "\n".join(text) + "\n```"
    if prompt.startswith("Turn this coding chat into a work item"):
        transcript = prompt.split("Transcript:\n", 1)[1] if "Transcript:\n" in prompt else ""
        asked = [m.group(1) for m in re.finditer(r"(?m)^Operator(?: → [^:\n]*)?: (.*)$", transcript)]
        said = [m.group(1) for m in re.finditer(r"(?m)^(?:Claude|Codex|Grok): (.*)$", transcript)]
        changed = re.findall(r"(?m)^\[changed file\] (.*)$", transcript)
        merged = "[merge]" in transcript
        first = asked[0] if asked else "Follow up the agent chat"
        kind = "bug" if re.search(r"\b(fix|bug|crash|error)\b", first, re.I) else "task"
        description = "\n".join(
            ["## Asked", *[f"- {a}" for a in asked], "", "## Done", *([f"- {s}" for s in said] or ["- Nothing yet."]),
             *([""] + ["## Changed files"] + [f"- `{c}`" for c in changed] if changed else []), "",
             "## Open", "- Nothing: the work is merged." if merged else "- Review and merge the thread's work."])
        return "Here is the work item:\n" + json.dumps({"kind": kind, "title": first[:78], "description": description})
    if prompt.startswith("Summarize this one submitted file change"):
        data = prompt.split("\n", 1)[1] if "\n" in prompt else ""
        try:
            diff = json.loads(data)
        except ValueError:
            m = re.search(r'"path":\s*"([^"]*)"', data)
            return f"Changes {m.group(1) if m else 'a file'} (the diff was too long to read whole)."
        path = diff.get("path", "a file")
        if diff.get("binary"):
            return f"Replaces the binary file {path}."
        added, removed = diff.get("added", 0), diff.get("removed", 0)
        verb = {"add": "Adds", "delete": "Deletes"}.get(diff.get("action"), "Edits")
        return f"{verb} {path}: {added} line{'s' if added != 1 else ''} added, {removed} removed."
    return "I can only answer questions about the text I was given: " + " ".join(prompt.split())[:200]
