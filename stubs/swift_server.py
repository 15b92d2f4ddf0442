#!/usr/bin/env python3
"""Stand-in for an OpenStack Swift object store, for the tests only (not the real server).

Written from the calls SwiftSession makes: v1 sign-in (GET /auth/v1.0 with X-Auth-User and
X-Auth-Key), JSON listings of containers and objects with prefix, delimiter, marker and limit,
object GET/HEAD/PUT/DELETE, containers PUT/HEAD/DELETE, server-side copy (X-Copy-From), and
segmented uploads (PUT ?multipart-manifest=put, read back joined, DELETE ?multipart-manifest=delete).
Objects live in memory. Usage: swift_server.py PORT ACCOUNT:USER KEY
"""
import hashlib, json, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

PORT, USER, KEY = int(sys.argv[1]), sys.argv[2], sys.argv[3]
ACCOUNT = "AUTH_" + USER.split(":")[0]
TOKEN = "tk" + secrets.token_hex(16)
containers = {}  # name -> {object name -> dict(data, type, time, etag, manifest)}
lock = threading.Lock()


def stamp():
    return time.strftime("%Y-%m-%dT%H:%M:%S.000000", time.gmtime())


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, code, body=b"", headers=None, content_type="text/plain"):
        self.send_response(code)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self):
        """(container, object, query) of a storage request, or None once answered here."""
        url = urlsplit(self.path)
        if url.path == "/auth/v1.0":
            if self.headers.get("X-Auth-User") == USER and self.headers.get("X-Auth-Key") == KEY:
                self.reply(200, headers={"X-Auth-Token": TOKEN, "X-Storage-Url": f"http://127.0.0.1:{PORT}/v1/{ACCOUNT}"})
            else:
                self.reply(401, b"Unauthorized")
            return None
        parts = url.path.split("/", 4)[1:]
        if parts[:2] != ["v1", ACCOUNT]:
            self.reply(404)
            return None
        if self.headers.get("X-Auth-Token") != TOKEN:
            self.reply(401, b"Unauthorized")
            return None
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        return (unquote(parts[2]) if len(parts) > 2 else "", unquote(parts[3]) if len(parts) > 3 else "", q)

    def do_GET(self):
        r = self.route()
        if r is None:
            return
        cont, obj, q = r
        with lock:
            if not cont:
                return self.listing(sorted(containers), q, lambda n: {"name": n, "count": len(containers[n]),
                                    "bytes": sum(len(self.read(c)) for c in containers[n].values())})
            if cont not in containers:
                return self.reply(404)
            objs = containers[cont]
            if not obj:
                return self.objects(objs, q)
            o = objs.get(obj)
            if o is None:
                return self.reply(404)
            self.reply(200, self.read(o), {"ETag": o["etag"], "Last-Modified": o["time"]}, o["type"])

    do_HEAD = do_GET

    def read(self, o):
        """An object's bytes; a manifest's are its segments joined."""
        if o["manifest"] is None:
            return o["data"]
        out = b""
        for seg in o["manifest"]:
            c, _, n = seg["path"].lstrip("/").partition("/")
            out += containers.get(c, {}).get(n, {"data": b""})["data"]
        return out

    def objects(self, objs, q):
        prefix, delim = q.get("prefix", ""), q.get("delimiter", "")
        rows, seen = [], set()
        for name in sorted(objs):
            if not name.startswith(prefix):
                continue
            cut = name.find(delim, len(prefix)) if delim else -1
            if cut >= 0:
                sub = name[:cut + 1]
                if sub not in seen:
                    seen.add(sub)
                    rows.append((sub, {"subdir": sub}))
                continue
            o = objs[name]
            rows.append((name, {"name": name, "bytes": len(self.read(o)), "hash": o["etag"],
                                "content_type": o["type"], "last_modified": o["time"]}))
        self.listing([n for n, _ in rows], q, dict(rows).get)

    def listing(self, names, q, row):
        marker, limit = q.get("marker"), int(q.get("limit", "10000"))
        page = [row(n) for n in names if marker is None or n > marker][:limit]
        if not page:
            return self.reply(204)
        self.reply(200, json.dumps(page).encode(), content_type="application/json; charset=utf-8")

    def do_PUT(self):
        r = self.route()
        if r is None:
            return
        cont, obj, q = r
        data = self.body()
        with lock:
            if not obj:
                created = cont not in containers
                containers.setdefault(cont, {})
                return self.reply(201 if created else 202)
            if cont not in containers:
                return self.reply(404)
            manifest, ctype = None, self.headers.get("Content-Type") or "application/octet-stream"
            src = self.headers.get("X-Copy-From")
            if src:
                sc, _, so = unquote(src).lstrip("/").partition("/")
                o = containers.get(sc, {}).get(so)
                if o is None:
                    return self.reply(404)
                # With multipart-manifest=get a manifest is copied as a manifest.
                if o["manifest"] is not None and q.get("multipart-manifest") == "get":
                    data, manifest = o["data"], o["manifest"]
                else:
                    data = self.read(o)
                ctype = o["type"]
            elif q.get("multipart-manifest") == "put":
                manifest = json.loads(data)
            etag = hashlib.md5(data).hexdigest()
            containers[cont][obj] = {"data": data, "type": ctype, "time": stamp(), "etag": etag, "manifest": manifest}
            self.reply(201, headers={"ETag": f'"{etag}"'})

    def do_DELETE(self):
        r = self.route()
        if r is None:
            return
        cont, obj, q = r
        with lock:
            if cont not in containers:
                return self.reply(404)
            if not obj:
                if containers[cont]:
                    return self.reply(409, b"Container not empty")
                del containers[cont]
                return self.reply(204)
            o = containers[cont].pop(obj, None)
            if o is None:
                return self.reply(404)
            if o["manifest"] is not None and q.get("multipart-manifest") == "delete":
                for seg in o["manifest"]:
                    c, _, n = seg["path"].lstrip("/").partition("/")
                    containers.get(c, {}).pop(n, None)
            self.reply(204)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
