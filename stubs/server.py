#!/usr/bin/env python3
"""Stand-in for the ADB Studio licence and update server.

Not the real server: it runs on 127.0.0.1 only. POST /api/license/activate always refuses (HTTP
403); GET /api/updates/latest reports the highest version among the release files in a folder
(NAME = VERSION.txt holding that release's notes; its date is the file's date), with a download
URL under /downloads/ that this server serves.
Usage: python3 stubs/server.py PORT [RELEASES_FOLDER]   (folder default: stubs/releases)
"""
import datetime, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1])
RELEASES = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "releases")


def version_key(name):
    return tuple(int(p) if p.isdigit() else 0 for p in name[:-4].split("."))


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        self.rfile.read(length)
        if self.path == "/api/license/activate":
            self.answer(403, {"error": "Activation refused: this server issues no licences."})
        else:
            self.answer(404, {"error": "not found"})

    def do_GET(self):
        files = sorted((f for f in os.listdir(RELEASES) if f.endswith(".txt")), key=version_key)
        if self.path == "/api/updates/latest" and files:
            path = os.path.join(RELEASES, files[-1])
            with open(path) as f:
                notes = f.read().strip()
            self.answer(200, {"latestVersion": files[-1][:-4], "releaseNotes": notes,
                              "publishedAt": datetime.date.fromtimestamp(os.path.getmtime(path)).isoformat(),
                              "downloadUrl": f"http://127.0.0.1:{PORT}/downloads/{files[-1]}"})
        elif self.path.startswith("/downloads/") and self.path[11:] in files:
            with open(os.path.join(RELEASES, self.path[11:]), "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404, {"error": "not found"})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print(f"listening on http://127.0.0.1:{PORT}", flush=True)
    server.serve_forever()
