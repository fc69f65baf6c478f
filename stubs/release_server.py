#!/usr/bin/env python3
"""Stand-in for the release server (BuildInfo.Server): answers GET /api/v1/app/latest?version=V with the
release it publishes and serves that release's files; anything else is 404.

    python3 stubs/release_server.py SETUP_EXE [--version 1.0.0] [--required] [--port 0]

At start it zips the runtime and app from stubs/runtime and stubs/app; setup is the built exe. It
listens on 127.0.0.1 and prints its address, the value for AVS_SERVER, once it is ready."""
import argparse
import hashlib
import http.server
import json
import os
import shutil
import tempfile
import zipfile
from urllib.parse import parse_qs, quote, unquote, urlparse

here = os.path.dirname(os.path.abspath(__file__))


def zipped(folder, to):
    with zipfile.ZipFile(to, "w", zipfile.ZIP_DEFLATED) as z:
        for root, dirs, names in os.walk(folder):
            dirs[:] = [d for d in dirs if d != "__pycache__"]
            for name in names:
                z.write(os.path.join(root, name), os.path.relpath(os.path.join(root, name), folder))
    return to


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


class Release(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/api/v1/app/latest":
            asked = parse_qs(url.query).get("version", [""])[0]
            self.answer("application/json", json.dumps({
                "version": args.version, "update_available": asked != args.version, "required": args.required,
                "files": {part: {"name": os.path.basename(path), "sha256": sums[part],
                                 "url": address + "/files/" + quote(os.path.basename(path))}
                          for part, path in files.items()}}).encode())
        elif url.path.startswith("/files/") and unquote(url.path[7:]) in served:
            with open(served[unquote(url.path[7:])], "rb") as f:
                self.answer("application/octet-stream", f.read())
        else:
            self.send_error(404)

    def answer(self, kind, body):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


parser = argparse.ArgumentParser()
parser.add_argument("setup")
parser.add_argument("--version", default="1.0.0")
parser.add_argument("--required", action="store_true")
parser.add_argument("--port", type=int, default=0)
args = parser.parse_args()

work = tempfile.mkdtemp(prefix="release-")
files = {"runtime": zipped(os.path.join(here, "runtime"), os.path.join(work, "runtime.zip")),
         "app": zipped(os.path.join(here, "app"), os.path.join(work, "app.zip")),
         "setup": shutil.copy(args.setup, work)}
served = {os.path.basename(path): path for path in files.values()}
sums = {part: sha256(path) for part, path in files.items()}
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Release)
address = "http://127.0.0.1:%d" % server.server_address[1]
print(address, flush=True)
try:
    server.serve_forever()
finally:
    shutil.rmtree(work)
