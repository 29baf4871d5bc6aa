#!/usr/bin/env python3
"""Stand-in for the Forgejo/Gitea release server and generic package host (not the real one).

Serves, from a folder, on 127.0.0.1:
  GET /api/v1/repos/<owner>/<repo>/releases          every release of <root>/releases/<owner>/<repo>/<tag>/, newest first
  GET /api/v1/repos/<owner>/<repo>/releases/latest   the newest of them
  GET /download/<owner>/<repo>/<tag>/<asset>         an asset file
  GET /api/packages/<owner>/generic/<pkg>/<ver>/<f>  <root>/packages/<pkg>/<ver>/<f>
A release folder holds its assets and notes.md (the release body). Releases are ordered by the
numbers in their tags. Usage: release_server.py ROOT PORT
"""
import json
import os
import re
import sys
from datetime import datetime, timezone
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

ROOT, PORT = sys.argv[1], int(sys.argv[2])


def version_key(tag):
    return [int(n) for n in re.findall(r"\d+", tag)]


def release(owner, repo, tag, base):
    folder = os.path.join(ROOT, "releases", owner, repo, tag)
    notes = os.path.join(folder, "notes.md")
    assets = [name for name in sorted(os.listdir(folder)) if name != "notes.md"]
    return {
        "tag_name": tag,
        "name": tag,
        "body": open(notes).read() if os.path.exists(notes) else "",
        "draft": False,
        "prerelease": False,
        "published_at": datetime.fromtimestamp(os.path.getmtime(folder), timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "assets": [{
            "name": name,
            "size": os.path.getsize(os.path.join(folder, name)),
            "browser_download_url": f"{base}/download/{owner}/{repo}/{tag}/{name}",
        } for name in assets],
    }


class Handler(SimpleHTTPRequestHandler):
    def send_json(self, body, status=200):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        base = f"http://{self.headers.get('Host', f'127.0.0.1:{PORT}')}"
        path = self.path.split("?")[0]
        m = re.fullmatch(r"/api/v1/repos/([^/]+)/([^/]+)/releases(/latest)?", path)
        if m:
            owner, repo, latest = m.groups()
            folder = os.path.join(ROOT, "releases", owner, repo)
            tags = sorted(os.listdir(folder), key=version_key, reverse=True) if os.path.isdir(folder) else []
            if latest:
                return self.send_json(release(owner, repo, tags[0], base)) if tags else self.send_json({"message": "Not Found"}, 404)
            return self.send_json([release(owner, repo, tag, base) for tag in tags])
        m = re.fullmatch(r"/download/([^/]+)/([^/]+)/([^/]+)/([^/]+)", path)
        if m:
            self.path = "/releases/" + "/".join(m.groups())
            return super().do_GET()
        m = re.fullmatch(r"/api/packages/[^/]+/generic/([^/]+)/([^/]+)/([^/]+)", path)
        if m:
            self.path = "/packages/" + "/".join(m.groups())
            return super().do_GET()
        self.send_json({"message": "Not Found"}, 404)

    def translate_path(self, path):
        return os.path.join(ROOT, path.lstrip("/"))


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
