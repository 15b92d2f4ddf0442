#!/usr/bin/env python3
"""Stand-in for the licence server, for the tests only: it always refuses.

Every POST to .../activate, .../validate or .../deactivate gets the refusal LemonSqueezyApi
parses: HTTP 404 with {"<activated|valid|deactivated>": false, "error": "license_key not found.", ...}.
Usage: licence_server.py PORT
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OK_FIELD = {"activate": "activated", "validate": "valid", "deactivate": "deactivated"}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        action = self.path.rstrip("/").rsplit("/", 1)[-1]
        body = json.dumps({OK_FIELD.get(action, "valid"): False, "error": "license_key not found.",
                           "license_key": None, "meta": None}).encode()
        self.send_response(404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
