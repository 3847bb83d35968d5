#!/usr/bin/env python3
"""Stand-in for a Forgejo (or Gitea) server, written from what the EvviLix stand-in server calls for
`import/forgejo/browse` and `import/forgejo`: GET /api/v1/version, /api/v1/user, /api/v1/user/orgs and
/api/v1/repos/search, and the bare repositories served over git's plain ("dumb") HTTP for cloning.

    forge.py --root DIR --listen 127.0.0.1:PORT --user NAME --token TOKEN [--tls]

Repositories are the bare ones at DIR/<owner>/<name>.git; <owner> is the user NAME or else an
organisation NAME belongs to. A repository holding a file named `private` is private: listed and
served only with the token (header `Authorization: token TOKEN`). A wrong token is refused with 401
everywhere, as Forgejo does. --tls serves HTTPS with a self-signed certificate (made with openssl in
DIR/.tls) for 127.0.0.1 and localhost. Python standard library only; stops on SIGTERM or Ctrl+C."""
import argparse, json, os, ssl, subprocess, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

a = argparse.ArgumentParser()
a.add_argument("--root", required=True)
a.add_argument("--listen", default="127.0.0.1:3000")
a.add_argument("--user", required=True)
a.add_argument("--token", required=True)
a.add_argument("--tls", action="store_true")
args = a.parse_args()
root = os.path.abspath(args.root)
host, port = args.listen.rsplit(":", 1)


def git(repo, *cmd):
    return subprocess.run(["git", "-C", repo, *cmd], capture_output=True, text=True).stdout.strip()


def repos():
    """Every bare repository under the root, in Forgejo's JSON shape."""
    out = []
    for owner in sorted(os.listdir(root)):
        if owner.startswith(".") or not os.path.isdir(os.path.join(root, owner)):
            continue
        for d in sorted(os.listdir(os.path.join(root, owner))):
            path = os.path.join(root, owner, d)
            if not d.endswith(".git") or not os.path.isfile(os.path.join(path, "HEAD")):
                continue
            name = d[:-4]
            desc = open(os.path.join(path, "description")).read().strip() if os.path.exists(os.path.join(path, "description")) else ""
            size = sum(os.path.getsize(os.path.join(p, f)) for p, _, fs in os.walk(path) for f in fs)
            out.append({
                "id": len(out) + 1, "owner": {"login": owner}, "name": name, "full_name": f"{owner}/{name}",
                "description": "" if desc.startswith("Unnamed repository") else desc,
                "default_branch": git(path, "symbolic-ref", "--short", "HEAD"),
                "private": os.path.exists(os.path.join(path, "private")),
                "empty": git(path, "for-each-ref", "--count=1", "refs/heads") == "",
                "archived": False, "fork": False, "mirror": False, "size": size // 1024, "has_wiki": False,
                "updated_at": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(os.path.getmtime(path))),
                "clone_url": f"{base}/{owner}/{name}.git",
            })
    return out


class Forge(BaseHTTPRequestHandler):
    def send(self, code, body, ctype="application/json"):
        data = json.dumps(body).encode() if ctype == "application/json" else body
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        q = parse_qs(url.query)
        auth = self.headers.get("Authorization", "")
        token = auth[6:].strip() if auth.lower().startswith("token ") else None
        if token is not None and token != args.token:
            return self.send(401, {"message": "user does not exist or the token is invalid", "url": base + "/api/swagger"})
        signed_in = token is not None
        if url.path == "/api/v1/version":
            return self.send(200, {"version": "11.0.0+stand-in"})
        if url.path in ("/api/v1/user", "/api/v1/user/orgs") and not signed_in:
            return self.send(401, {"message": "token is required", "url": base + "/api/swagger"})
        if url.path == "/api/v1/user":
            return self.send(200, {"id": 1, "login": args.user, "full_name": args.user, "email": ""})
        if url.path == "/api/v1/user/orgs":
            orgs = sorted({r["owner"]["login"] for r in repos()} - {args.user})
            return self.send(200, [{"id": i + 2, "username": o, "name": o} for i, o in enumerate(orgs)])
        if url.path == "/api/v1/repos/search":
            limit, page = int(q.get("limit", ["10"])[0]), int(q.get("page", ["1"])[0])
            seen = [r for r in repos() if signed_in or not r["private"]]
            self.send_response(200)
            data = json.dumps({"ok": True, "data": seen[(page - 1) * limit: page * limit]}).encode()
            self.send_header("Content-Type", "application/json")
            self.send_header("X-Total-Count", str(len(seen)))
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            return self.wfile.write(data)
        # git's dumb HTTP: the files of <owner>/<name>.git as they are on disk.
        parts = url.path.strip("/").split("/")
        if len(parts) > 2 and parts[1].endswith(".git") and ".." not in parts:
            repo = os.path.join(root, parts[0], parts[1])
            if os.path.exists(os.path.join(repo, "private")) and not signed_in:
                return self.send(401, {"message": "authentication required"})
            if parts[2:] == ["info", "refs"]:
                git(repo, "update-server-info")
            file = os.path.join(repo, *parts[2:])
            if os.path.isfile(file):
                return self.send(200, open(file, "rb").read(), "application/octet-stream")
        self.send(404, {"message": "The target couldn't be found.", "errors": []})

    def log_message(self, *a):
        pass


server = ThreadingHTTPServer((host, int(port)), Forge)
base = f"{'https' if args.tls else 'http'}://{host}:{server.server_address[1]}"
if args.tls:
    tls = os.path.join(root, ".tls")
    os.makedirs(tls, exist_ok=True)
    cert, key = os.path.join(tls, "forge.crt"), os.path.join(tls, "forge.key")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert, "-days", "365",
                        "-subj", "/CN=stand-in forge", "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost"], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
print(f"forge on {base}, repositories in {root}", flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
