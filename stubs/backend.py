#!/usr/bin/env python3
"""Stand-in for the VelbeNo backend server, which can't be had here.

Serves on localhost what BackendCommunication calls: token login (JWT, HMAC-SHA256 signed with
a key made at start), upload and the status of the upload's analysis.

    backend.py [--port 8471] [--token-lifetime 3600] [--analysis-seconds 3]
               --user NAME:PASSWORD[:SETTING] ...

SETTING is what the account does with an analysed PDF: browser (default, the send dialog opens),
send (quick send), draft (quick send as draft) or action (the user must act in the browser).
"""
import argparse
import base64
import email.parser
import email.policy
import hashlib
import hmac
import itertools
import json
import secrets
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

KEY = secrets.token_bytes(32)
documents = {}
next_id = itertools.count(1)
lock = threading.Lock()


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def sign(payload):
    head = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    body = b64url(json.dumps(payload).encode())
    mac = hmac.new(KEY, (head + "." + body).encode(), hashlib.sha256).digest()
    return head + "." + body + "." + b64url(mac)


def verify(token):
    """The token's user name when this server signed it and it has not expired, else None."""
    try:
        head, body, mac = token.split(".")
        good = b64url(hmac.new(KEY, (head + "." + body).encode(), hashlib.sha256).digest())
        payload = json.loads(base64.urlsafe_b64decode(body + "=" * (-len(body) % 4)))
    except ValueError:
        return None
    if not hmac.compare_digest(mac, good) or payload["exp"] < time.time():
        return None
    return payload["username"]


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def user(self):
        auth = self.headers.get("Authorization", "")
        return verify(auth[4:]) if auth.startswith("JWT ") else None

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def base(self):
        return "http://%s:%d" % self.server.server_address[:2]

    def result(self, doc_id):
        doc = documents[doc_id]
        if time.time() < doc["ready"]:
            return {"status": "IN_PROGRESS"}
        if not doc["data"].startswith(b"%PDF-"):
            return {"status": "Garbage"}
        url = "%s/documents/%d/" % (self.base(), doc_id)
        setting = users[doc["user"]][1]
        if setting == "action":
            return {"status": "ACTION", "actionNeeded": True, "url": url}
        return {"status": "OK", "url": url, "quickSend": setting in ("send", "draft"),
                "quickSendType": 2 if setting == "draft" else 1}

    def do_POST(self):
        url = urlsplit(self.path)
        if url.path == "/api/gui-api-token-auth":
            form = parse_qs(self.body().decode())
            name = form.get("username", [""])[0]
            if name not in users or users[name][0] != form.get("password", [""])[0]:
                return self.answer(400, {"non_field_errors": ["Unable to log in"]})
            exp = int(time.time()) + args.token_lifetime
            return self.answer(200, {"token": sign({"username": name, "permissions": "GUI", "exp": exp})})
        if url.path == "/api/upload_to_gui/":
            user = self.user()
            if user is None:
                return self.answer(401, {"detail": "Invalid token"})
            head = ("Content-Type: %s\r\n\r\n" % self.headers["Content-Type"]).encode()
            message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + self.body())
            files = [part.get_payload(decode=True) for part in message.iter_parts()
                     if part.get_param("name", header="content-disposition") == "upload_file"]
            if not files:
                return self.answer(400, {"status": "Error"})
            is_async = parse_qs(url.query).get("async") == ["true"]
            with lock:
                doc_id = next(next_id)
                documents[doc_id] = {"user": user, "data": files[0],
                                     "ready": time.time() + (args.analysis_seconds if is_async else 0)}
            if is_async:
                return self.answer(200, {"status": "ASYNC", "url": "%s/api/status/%d/" % (self.base(), doc_id)})
            return self.answer(200, self.result(doc_id))
        self.answer(404, {"detail": "Not found"})

    def do_GET(self):
        parts = urlsplit(self.path).path.strip("/").split("/")
        if len(parts) == 3 and parts[:2] == ["api", "status"] and parts[2].isdigit() and int(parts[2]) in documents:
            if self.user() is None:
                return self.answer(401, {"detail": "Invalid token"})
            return self.answer(200, self.result(int(parts[2])))
        if len(parts) == 2 and parts[0] == "documents" and parts[1].isdigit() and int(parts[1]) in documents:
            data = documents[int(parts[1])]["data"]
            self.send_response(200)
            self.send_header("Content-Type", "application/pdf")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            return self.wfile.write(data)
        self.answer(404, {"detail": "Not found"})


parser = argparse.ArgumentParser(description="Stand-in for the VelbeNo backend")
parser.add_argument("--port", type=int, default=8471)
parser.add_argument("--token-lifetime", type=int, default=3600, help="seconds")
parser.add_argument("--analysis-seconds", type=float, default=3)
parser.add_argument("--user", action="append", default=[], help="NAME:PASSWORD[:browser|send|draft|action]")
args = parser.parse_args()
users = {}
for spec in args.user:
    name, password, setting = (spec.split(":") + ["browser"])[:3]
    users[name] = (password, setting)
ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
