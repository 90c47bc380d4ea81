#!/usr/bin/env python3
"""Stand-in for the hosted workspace and its release API (workspace.example), which this machine
cannot reach. Python 3 standard library only, bound to 127.0.0.1.

  /                       a small workspace page with a <title>
  /api/desktop/release    {"version", "installerUrl", "installerSha256", "mandatory"}
  /download/<file name>   the installer file given on the command line

Usage: stubs/workspace-server.py PORT INSTALLER [--version 9.9.9] [--mandatory]
"""
import argparse, hashlib, http.server, json, os

parser = argparse.ArgumentParser()
parser.add_argument("port", type=int)
parser.add_argument("installer")
parser.add_argument("--version", default="9.9.9")
parser.add_argument("--mandatory", action="store_true")
args = parser.parse_args()
installer_name = os.path.basename(args.installer)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        base = "http://127.0.0.1:%d" % args.port
        if self.path == "/":
            self.answer("text/html; charset=utf-8", b"<!doctype html><html><head><title>PelmeNix Workspace</title></head>"
                        b"<body><h1>PelmeNix Workspace</h1><p>Local stand-in.</p></body></html>")
        elif self.path == "/api/desktop/release":
            with open(args.installer, "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            self.answer("application/json", json.dumps({
                "version": args.version,
                "installerUrl": base + "/download/" + installer_name,
                "installerSha256": digest,
                "mandatory": args.mandatory,
            }).encode())
        elif self.path == "/download/" + installer_name:
            with open(args.installer, "rb") as f:
                self.answer("application/octet-stream", f.read())
        else:
            self.send_error(404)

    def answer(self, content_type, body):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
