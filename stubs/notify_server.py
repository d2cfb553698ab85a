#!/usr/bin/env python3
"""Stand-in for the notification (SMS gateway) server that the program calls: listens on 127.0.0.1
at the port given, answers every GET with 200, and prints for each request the basic-auth user and
the decoded caller and data parameters."""
import base64
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class NotifyHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        auth = self.headers.get("Authorization", "")
        user = base64.b64decode(auth[6:]).decode().split(":")[0] if auth.startswith("Basic ") else ""
        query = parse_qs(urlsplit(self.path).query)
        print(f"[notification server] request, user={user}", flush=True)
        for name in ("caller", "data"):
            print(f"    {name}={query.get(name, [''])[0]}", flush=True)
        self.send_response(200)
        self.end_headers()
        self.wfile.write(b"OK")

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), NotifyHandler).serve_forever()
