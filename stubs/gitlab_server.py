#!/usr/bin/env python3
# Stand-in for a GitLab server: serves the REST API v4 calls that bob makes from a folder of bare git repositories on this machine.
import argparse, base64, itertools, json, os, subprocess, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

hooks, hooks_lock, hook_ids = {}, threading.Lock(), itertools.count(1)


def git(repo, *args):
    return subprocess.run(["git", "-C", repo, *args], capture_output=True, check=True).stdout


def projects():
    found = []
    for root, dirs, files in os.walk(args.repos):
        if "HEAD" in files and "objects" in dirs and "refs" in dirs:
            found.append(os.path.relpath(root, args.repos))
            dirs.clear()
    result = []
    for id, rel in enumerate(sorted(found), 1):
        parts = rel.split(os.sep)
        namespace = parts[:-1] or [os.path.basename(os.path.abspath(args.repos))]
        name = parts[-1].removesuffix(".git")
        repo = os.path.abspath(os.path.join(args.repos, rel))
        result.append({"id": id, "name": name, "path": name, "name_with_namespace": " / ".join(namespace + [name]),
                       "path_with_namespace": "/".join(namespace + [name]), "archived": False, "http_url_to_repo": repo,
                       "default_branch": git(repo, "symbolic-ref", "--short", "HEAD").decode().strip()})
    return result


def lines(data):
    return [l.split("\t") for l in data.decode().splitlines() if l]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps the connection that clients reuse

    def reply(self, status, body=None, headers={}):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        for key, value in headers.items():
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(data)

    def page(self, items, query):
        page, per_page = int(query.get("page", "1")), int(query.get("per_page", "20"))
        more = len(items) > page * per_page
        self.reply(200, items[(page - 1) * per_page:page * per_page], {"X-Page": str(page), "X-Next-Page": str(page + 1) if more else ""})

    def handle_api(self, method):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.headers.get("PRIVATE-TOKEN") != args.token:
            return self.reply(401, {"message": "401 Unauthorized"})
        url = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        parts = url.path.split("/")[3:]  # after /api/v4
        if parts == ["projects"] and method == "GET":
            return self.page(projects(), query)
        if len(parts) < 3 or parts[0] != "projects":
            return self.reply(404, {"message": "404 Not Found"})
        key = unquote(parts[1])
        project = next((p for p in projects() if str(p["id"]) == key or p["path_with_namespace"] == key), None)
        if project is None:
            return self.reply(404, {"message": "404 Project Not Found"})
        repo, rest = project["http_url_to_repo"], parts[2:]
        ref = query.get("ref_name") or query.get("ref") or project["default_branch"]
        if rest[0] == "hooks":
            with hooks_lock:
                project_hooks = hooks.setdefault(project["id"], [])
                if method == "GET":
                    return self.page(project_hooks, query)
                if method == "POST":
                    hook = json.loads(body or "{}")
                    hook["id"] = next(hook_ids)
                    project_hooks.append(hook)
                    return self.reply(201, hook)
                if method == "DELETE" and len(rest) == 2:
                    project_hooks[:] = [h for h in project_hooks if str(h["id"]) != rest[1]]
                    return self.reply(204)
        elif method != "GET" or rest[0] != "repository" or len(rest) < 2:
            pass
        elif rest[1] == "commits":
            return self.page([{"id": c[0], "author_name": c[1], "parent_ids": c[2].split()}
                              for c in lines(git(repo, "log", "--format=%H%x09%an%x09%P", ref, "--"))], query)
        elif rest[1] == "tags":
            tags = [{"name": t[0], "commit": {"id": t[2] or t[1]}} for t in lines(git(
                repo, "for-each-ref", "--sort=-v:refname", "--sort=-creatordate", "--format=%(refname:short)%09%(objectname)%09%(*objectname)", "refs/tags"))]
            return self.page(tags[::-1] if query.get("sort") == "asc" else tags, query)
        elif rest[1] == "tree":
            recursive = ["-r", "-t"] if query.get("recursive") == "true" else []
            return self.page([{"id": m.split()[2], "name": os.path.basename(p), "type": m.split()[1], "path": p, "mode": m.split()[0]}
                              for m, p in lines(git(repo, "ls-tree", *recursive, ref))], query)
        elif rest[1] == "files" and len(rest) == 3:
            path = unquote(rest[2])
            content = git(repo, "show", f"{ref}:{path}")
            return self.reply(200, {"file_name": os.path.basename(path), "file_path": path, "ref": ref,
                                    "encoding": "base64", "content": base64.b64encode(content).decode()})
        self.reply(404, {"message": "404 Not Found"})

    def handle_method(self, method):
        try:
            self.handle_api(method)
        except subprocess.CalledProcessError as e:
            self.reply(404, {"message": e.stderr.decode().strip()})

    def do_GET(self): self.handle_method("GET")
    def do_POST(self): self.handle_method("POST")
    def do_DELETE(self): self.handle_method("DELETE")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="GitLab API v4 stand-in over a folder of bare git repositories")
    parser.add_argument("--repos", required=True, help="folder of bare git repositories (NAME.git, or GROUP/NAME.git)")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--token", default="", help="the PRIVATE-TOKEN that clients must send")
    args = parser.parse_args()
    print(f"GitLab stand-in on http://{args.host}:{args.port} for {os.path.abspath(args.repos)}", flush=True)
    ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()
