#!/usr/bin/env python3
"""Stand-in for the ITM server's probe API (the real server is not available here).

Serves on 127.0.0.1 only, with Python's standard library:
  POST /api/probe/enroll   {"code": ...} -> {"token": ...}; each one-time code works once, else 401
  GET  /api/probe/config   bearer token -> poll seconds, the check list (the --checks JSON file,
                           reread on every request) and an optional update offer; unknown -> 401
  POST /api/probe/results  bearer token, a JSON list of results for listed checks -> each printed
                           as one JSON line on stdout; anything else -> 400
Usage: python3 itm_server.py PORT --code CODE [--code CODE2] --checks checks.json [--poll 60] [--update 1.2.0]
"""
import argparse, json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None
codes = set()
tokens = set()


def listed_ids():
    with open(args.checks, encoding="utf-8") as f:
        return {c["id"] for c in json.load(f)}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            return json.loads(raw or b"null")
        except ValueError:
            return None

    def known(self):
        auth = self.headers.get("Authorization") or ""
        if auth.startswith("Bearer ") and auth[7:] in tokens:
            return True
        self.reply(401, {"error": "unknown probe token"})
        return False

    def do_GET(self):
        if self.path != "/api/probe/config":
            return self.reply(404, {"error": "not found"})
        if not self.known():
            return
        with open(args.checks, encoding="utf-8") as f:
            checks = json.load(f)
        update = {"version": args.update} if args.update else None
        self.reply(200, {"poll_seconds": args.poll, "checks": checks, "update": update})

    def do_POST(self):
        if self.path == "/api/probe/enroll":
            body = self.body()
            code = body.get("code") if isinstance(body, dict) else None
            if code not in codes:
                return self.reply(401, {"error": "wrong or used one-time code"})
            codes.discard(code)
            token = secrets.token_hex(24)
            tokens.add(token)
            return self.reply(200, {"token": token})
        if self.path != "/api/probe/results":
            return self.reply(404, {"error": "not found"})
        if not self.known():
            return
        batch = self.body()
        ids = listed_ids()
        if not isinstance(batch, list) or not all(
                isinstance(r, dict) and r.get("check_id") in ids for r in batch):
            return self.reply(400, {"error": "not a list of results for listed checks"})
        for r in batch:
            print(json.dumps(r, ensure_ascii=False), flush=True)
        self.reply(200, {"accepted": len(batch)})

    def log_message(self, fmt, *a):
        sys.stderr.write("itm: " + (fmt % a) + "\n")


def main():
    global args
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("port", type=int)
    p.add_argument("--code", action="append", default=[], help="a one-time enrollment code")
    p.add_argument("--checks", required=True, help="JSON file with the check list")
    p.add_argument("--poll", type=int, default=60)
    p.add_argument("--update", help="a probe version to offer")
    args = p.parse_args()
    codes.update(args.code)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("itm stand-in on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
