#!/usr/bin/env python3
"""Stand-in for the Veeam Backup & Replication REST API (the real server is not available here).

HTTPS on 127.0.0.1 only, with Python's standard library and a self-signed certificate that
`openssl` makes at start unless --cert/--key name existing files (missing ones are made there).
  POST /api/oauth2/token   form grant_type=password, username, password; the x-api-version header
                           must be one of --versions, else 400 naming the version; wrong
                           credentials -> 401; else {"access_token": a new token, ...}
  GET  /api/v1/jobs/states
  GET  /api/v1/backupInfrastructure/repositories/states
                           issued bearer token and accepted x-api-version, else 401; records of
                           "jobs" / "repositories" in the --data JSON file (reread on each request),
                           paged by limit and skip: {"data": [...], "pagination": {...}}
Usage: python3 veeam_server.py PORT --data data.json [--user U --password P]
       [--versions 1.2-rev0,1.1-rev2] [--cert c.pem --key k.pem]
"""
import argparse, json, os, secrets, ssl, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

args = None
tokens = set()
LISTS = {"/api/v1/jobs/states": "jobs", "/api/v1/backupInfrastructure/repositories/states": "repositories"}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def version_ok(self):
        return self.headers.get("x-api-version") in args.versions

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/api/oauth2/token":
            return self.reply(404, {"message": "not found"})
        if not self.version_ok():
            return self.reply(400, {"errorCode": "BadRequest",
                                    "message": "Unsupported API version %s" % self.headers.get("x-api-version")})
        form = {k: v[0] for k, v in parse_qs(raw.decode("utf-8")).items()}
        if form.get("grant_type") != "password" or form.get("username") != args.user \
                or form.get("password") != args.password:
            return self.reply(401, {"errorCode": "Unauthorized", "message": "Invalid credentials"})
        token = secrets.token_hex(24)
        tokens.add(token)
        self.reply(200, {"access_token": token, "token_type": "bearer", "expires_in": 900})

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path not in LISTS:
            return self.reply(404, {"message": "not found"})
        auth = self.headers.get("Authorization") or ""
        if not (auth.startswith("Bearer ") and auth[7:] in tokens and self.version_ok()):
            return self.reply(401, {"errorCode": "Unauthorized", "message": "Unauthorized"})
        with open(args.data, encoding="utf-8") as f:
            records = json.load(f).get(LISTS[url.path], [])
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        skip = int(q.get("skip", 0))
        limit = int(q.get("limit", len(records)))
        page = records[skip:skip + limit]
        self.reply(200, {"data": page, "pagination": {
            "total": len(records), "count": len(page), "skip": skip, "limit": limit}})

    def log_message(self, fmt, *a):
        sys.stderr.write("veeam: " + (fmt % a) + "\n")


def main():
    global args
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("port", type=int)
    p.add_argument("--data", required=True, help='JSON file: {"jobs": [...], "repositories": [...]}')
    p.add_argument("--user", default="veeam")
    p.add_argument("--password", default="veeam")
    p.add_argument("--versions", default="1.2-rev0,1.1-rev2", help="accepted x-api-version values")
    p.add_argument("--cert")
    p.add_argument("--key")
    args = p.parse_args()
    args.versions = args.versions.split(",")
    folder = tempfile.mkdtemp(prefix="veeam-stand-in-")
    cert = args.cert or os.path.join(folder, "cert.pem")
    key = args.key or os.path.join(folder, "key.pem")
    if not (os.path.exists(cert) and os.path.exists(key)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                        "-subj", "/CN=veeam.test", "-keyout", key, "-out", cert],
                       check=True, capture_output=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("veeam stand-in on https://127.0.0.1:%d (certificate %s)" % (server.server_port, cert), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
