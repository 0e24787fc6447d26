#!/usr/bin/env python3
"""Stand-in for the outside servers the client talks to: the NAS portal (account, pairing, file
copies, WebDAV probe, system-image backups and the backup agent's job queue) and the update server
(release manifest and setup download). Python 3 standard library only; HTTPS on 127.0.0.1:8443 with
the certificate that stubs/setup.sh makes. The host name tells the two servers apart.

    python3 stubs/portal.py --account USER:PASSWORD:QUOTA_BYTES[:pending] ... [--setup FILE --version X.Y.Z]

Tests and runs drive it through /_stub/ routes (loopback only, like the whole server):
    POST /_stub/accounts {user,password,quota,approved}   add or replace an account
    POST /_stub/release  {setup,version[,sha256]}          the update manifest, computed from a file
    POST /_stub/portal-release {...}                       the portal's assets/desktop-release.json
    POST /_stub/jobs     {user,action[,image][,plan]}      queue a job for the backup agent's poll
    GET  /_stub/state                                      what the clients have sent
"""
import argparse, base64, hashlib, json, os, re, secrets, shutil, ssl, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CHUNK = 8 * 1024 * 1024
HEX32 = re.compile(r"\A[a-f0-9]{32}\Z")
lock = threading.RLock()
accounts = {}      # user -> {password, quota, approved}
devices = {}       # token -> {user, device_id, name, roots, status, progress, inventory, activity}
files = {}         # (user, key) -> {value, size, label, path}
uploads = {}       # id -> {user, key, value, size, label, received, path}
images = {}        # id -> {user, device, size, sha256, key, metadata, received, state, created, path}
leases = {}        # lease -> image id
jobs = []          # {id, user, action, lease_token, image, plan, state, progress}
release = {}       # the update manifest and the setup file it describes
portal_release = None
data = "/tmp/milenex-portal"


class Reply(Exception):
    def __init__(self, status, body=None):
        self.status, self.body = status, body if body is not None else {"error": status}


def used(user):
    return sum(f["size"] for (u, _), f in files.items() if u == user) + \
        sum(i["received"] for i in images.values() if i["user"] == user) + \
        sum(u["received"] for u in uploads.values() if u["user"] == user)


def sha256_file(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def set_release(setup, version, sha=None):
    release.clear()
    release.update(path=setup, manifest={"version": version, "sha256": sha or sha256_file(setup),
                                         "download_path": "/download/ElbeMex-Setup.exe", "size": os.path.getsize(setup)})


def image_view(image_id, *fields):
    i = images[image_id]
    view = {"id": image_id, "state": i["state"], "received": i["received"], "sha256": i["sha256"], "size": i["size"]}
    return {k: view[k] for k in fields} if fields else view


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if os.environ.get("PORTAL_LOG"):
            super().log_message(fmt, *args)

    def do_GET(self): self.handle_any("GET")
    def do_POST(self): self.handle_any("POST")
    def do_PUT(self): self.handle_any("PUT")
    def do_PROPFIND(self): self.handle_any("PROPFIND")

    def body(self):
        self.consumed = True
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def json(self):
        raw = self.body()
        try:
            value = json.loads(raw or b"{}")
        except ValueError:
            raise Reply(400)
        if not isinstance(value, dict):
            raise Reply(400)
        return value

    def send(self, status, payload, content_type="application/json", headers=()):
        raw = payload if isinstance(payload, bytes) else json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(raw)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(raw)

    def basic(self):
        header = self.headers.get("Authorization", "")
        if header.startswith("Basic "):
            try:
                user, _, password = base64.b64decode(header[6:]).decode("utf-8").partition(":")
            except ValueError:
                raise Reply(401)
            account = accounts.get(user)
            if account and account["password"] == password and account["approved"]:
                return user
        raise Reply(401)

    def device(self):
        header = self.headers.get("Authorization", "")
        device = devices.get(header[7:]) if header.startswith("Bearer ") else None
        if device is None:
            raise Reply(401)
        return device

    def handle_any(self, method):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        host = (self.headers.get("Host") or "").split(":")[0]
        self.consumed = False
        try:
            with lock:
                if url.path.startswith("/_stub/"):
                    result = self.control(method, url.path[7:])
                elif host == "updates.example":
                    result = self.updates(method, url.path)
                else:
                    result = self.portal(method, url.path, query)
            if isinstance(result, tuple):
                self.send(*result)
            else:
                self.send(200, result)
        except Reply as reply:
            if not self.consumed:
                self.body()
            self.send(reply.status, reply.body)

    # ---- controls for tests and runs ----
    def control(self, method, path):
        global portal_release
        if method == "GET" and path == "state":
            return {"accounts": {u: {"used": used(u), **a} for u, a in accounts.items()},
                    "devices": list(devices.values()), "jobs": jobs,
                    "files": [{"user": u, "key": k, **f} for (u, k), f in files.items()],
                    "images": {i: {k: v for k, v in img.items() if k != "path"} for i, img in images.items()}}
        body = self.json()
        if path == "accounts":
            accounts[body["user"]] = {"password": body["password"], "quota": int(body["quota"]), "approved": bool(body.get("approved", True))}
        elif path == "release":
            set_release(body["setup"], body["version"], body.get("sha256"))
        elif path == "portal-release":
            portal_release = body
        elif path == "jobs":
            job = {"id": secrets.token_hex(16), "user": body["user"], "action": body["action"], "lease_token": None,
                   "image": body.get("image"), "plan": body.get("plan"), "state": "queued", "progress": []}
            jobs.append(job)
            return {"id": job["id"]}
        else:
            raise Reply(404)
        return {}

    # ---- update server ----
    def updates(self, method, path):
        if method != "GET" or not release:
            raise Reply(404)
        if path == "/assets/desktop-release.json":
            return release["manifest"]
        if path == "/download/ElbeMex-Setup.exe":
            with open(release["path"], "rb") as f:
                return 200, f.read(), "application/octet-stream"
        raise Reply(404)

    # ---- portal ----
    def portal(self, method, path, query):
        if method == "GET" and path == "/assets/desktop-release.json":
            if portal_release is None:
                raise Reply(404)
            return portal_release
        if method == "GET" and path == "/api/desktop/status":
            user = self.basic()
            return {"used_bytes": used(user), "quota_bytes": accounts[user]["quota"]}
        if method == "PROPFIND" and path.rstrip("/") == "/dav":
            self.basic()
            xml = b'<?xml version="1.0" encoding="utf-8"?><D:multistatus xmlns:D="DAV:"><D:response><D:href>/dav/</D:href>' \
                  b'<D:propstat><D:prop><D:resourcetype><D:collection/></D:resourcetype></D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response></D:multistatus>'
            return 207, xml, "application/xml; charset=utf-8"
        if method == "POST" and path == "/api/device/login":
            body = self.json()
            account = accounts.get(body.get("username"))
            if not account or account["password"] != body.get("password") or not account["approved"]:
                raise Reply(401)
            name = re.sub(r"[\\/]", "_", str(body.get("device_name") or "PC")).strip(" .") or "PC"
            token = secrets.token_hex(32)
            # A new login of the same PC replaces its old token.
            for old in [t for t, d in devices.items() if d["user"] == body["username"] and d["device_id"] == body.get("device_id")]:
                del devices[old]
            devices[token] = {"user": body["username"], "device_id": body.get("device_id"), "name": name, "roots": [], "status": "",
                              "progress": None, "inventory": None, "activity": None}
            return {"token": token, "device_name": name}
        if path.startswith("/api/desktop/backup/"):
            return self.backup(method, path[len("/api/desktop/backup/"):], query, self.device())
        device = self.device()
        user = device["user"]
        if method == "POST" and path == "/api/desktop/sync":
            body = self.json()
            device["roots"], device["status"] = body.get("roots", []), body.get("status", "")
            return {"drive_path": "ElbeMex/" + device["name"] + "/Drive PC"}
        if method == "POST" and path == "/api/desktop/progress":
            device["progress"] = self.json()
            return {}
        if method == "POST" and path == "/api/sync/check":
            checks = self.json().get("checks", [])
            if len(checks) > 200:
                raise Reply(400)
            return {"unchanged": [c["key"] for c in checks if (user, c.get("key")) in files
                                  and files[(user, c["key"])]["value"] == c.get("value") and files[(user, c["key"])]["size"] == c.get("size")]}
        if method == "POST" and path == "/api/sync/start":
            body = self.json()
            known = files.get((user, body["key"]))
            if known and known["value"] == body["value"] and known["size"] == body["size"]:
                return {"skip": True}
            for upload_id, upload in uploads.items():
                if upload["user"] == user and upload["key"] == body["key"] and upload["value"] == body["value"]:
                    return {"id": upload_id, "offset": upload["received"]}
            if used(user) + int(body["size"]) > accounts[user]["quota"]:
                raise Reply(507)
            upload_id = secrets.token_hex(16)
            uploads[upload_id] = {"user": user, "key": body["key"], "value": body["value"], "size": int(body["size"]),
                                  "label": body.get("label", ""), "received": 0, "path": os.path.join(data, "uploads", upload_id)}
            open(uploads[upload_id]["path"], "wb").close()
            return {"id": upload_id, "offset": 0}
        match = re.fullmatch(r"/api/uploads/([a-f0-9]{32})(/finish)?", path)
        if match:
            upload = uploads.get(match.group(1))
            if upload is None or upload["user"] != user:
                raise Reply(404)
            if match.group(2) and method == "POST":
                self.json()
                if upload["received"] != upload["size"]:
                    raise Reply(409)
                if sha256_file(upload["path"]) != upload["value"]:
                    del uploads[match.group(1)]
                    raise Reply(422)
                old = files.get((user, upload["key"]))
                target = os.path.join(data, "files", hashlib.sha256((user + "/" + upload["key"]).encode()).hexdigest())
                shutil.move(upload["path"], target)
                files[(user, upload["key"])] = {"value": upload["value"], "size": upload["size"], "label": upload["label"], "path": target}
                del uploads[match.group(1)]
                return {}
            if method == "PUT":
                chunk = self.body()
                offset = int(query.get("offset", -1))
                if len(chunk) > CHUNK:
                    raise Reply(413)
                if offset != upload["received"] or offset + len(chunk) > upload["size"]:
                    raise Reply(409)
                if used(user) + len(chunk) > accounts[user]["quota"]:
                    raise Reply(507)
                with open(upload["path"], "ab") as f:
                    f.write(chunk)
                upload["received"] += len(chunk)
                return {"offset": upload["received"]}
        raise Reply(404)

    # ---- backups, under api/desktop/backup/ ----
    def backup(self, method, path, query, device):
        user = device["user"]
        if method == "POST" and path == "poll":
            self.json()
            for job in jobs:
                if job["user"] == user and job["state"] == "queued":
                    job["state"], job["lease_token"], job["device"] = "leased", secrets.token_hex(16), device["device_id"]
                    view = {k: job[k] for k in ("id", "action", "lease_token")}
                    view.update({k: job[k] for k in ("image", "plan") if job[k] is not None})
                    return {"job": view}
            return {"job": None}
        match = re.fullmatch(r"jobs/([a-f0-9]{32})/progress", path)
        if match and method == "POST":
            body = self.json()
            job = next((j for j in jobs if j["id"] == match.group(1) and j["user"] == user), None)
            if job is None:
                raise Reply(404)
            if body.get("lease_token") != job["lease_token"]:
                raise Reply(409)
            job["progress"].append(body)
            job["state"] = body.get("state", job["state"])
            return {}
        if method == "POST" and path == "inventory":
            body = self.json()
            revision = secrets.token_hex(16)
            device["inventory"] = {"revision": revision, "entries": body.get("entries", []), "options": body.get("options", {})}
            return {"inventory": {"revision": revision, "entries": [{"id": e.get("id"), "kind": e.get("kind")} for e in body.get("entries", [])]}}
        if method == "POST" and path == "activity":
            device["activity"] = self.json()
            return {}
        if method == "GET" and path == "space":
            required = int(query.get("required", "-1"))
            if required < 0:
                raise Reply(400)
            remaining = max(0, accounts[user]["quota"] - used(user))
            if required <= remaining:
                return {"can_start": True, "message": "Spazio disponibile su MilenexWeb", "remaining_bytes": remaining, "reason": ""}
            return {"can_start": False, "message": "Spazio dell'account insufficiente per il backup", "remaining_bytes": remaining,
                    "reason": "account_quota", "account_missing_bytes": required - remaining}
        if method == "GET" and path == "images":
            return {"entries": [{"id": i, "state": img["state"], "created": img["created"], "size": img["size"], "device": img["device"], "sha256": img["sha256"]}
                                for i, img in images.items() if img["user"] == user]}
        if method == "POST" and path == "images":
            body = self.json()
            image_id = str(body.get("id", ""))
            if not HEX32.match(image_id) or not re.fullmatch(r"[a-f0-9]{64}", str(body.get("sha256", ""))) or len(base64.b64decode(body.get("key", ""))) != 64:
                raise Reply(400)
            if image_id not in images:
                if used(user) + int(body["size"]) > accounts[user]["quota"]:
                    raise Reply(507)
                images[image_id] = {"user": user, "device": device["device_id"], "size": int(body["size"]), "sha256": body["sha256"], "key": body["key"],
                                    "metadata": body.get("metadata") or {}, "received": 0, "state": "uploading", "created": int(time.time()),
                                    "path": os.path.join(data, "images", image_id)}
                open(images[image_id]["path"], "wb").close()
            elif images[image_id]["user"] != user:
                raise Reply(409)
            return {"backup": image_view(image_id)}
        match = re.fullmatch(r"images/([a-f0-9]{32})(/content|/finish|/delete|/recovery)?", path)
        if match:
            image_id, action = match.group(1), match.group(2)
            image = images.get(image_id)
            if image is None or image["user"] != user:
                raise Reply(404)
            if action is None and method == "GET":
                return {"backup": image_view(image_id)}
            if action == "/content" and method == "PUT":
                chunk, offset = self.body(), int(query.get("offset", -1))
                if len(chunk) > CHUNK:
                    raise Reply(413)
                # A chunk sent again at an earlier offset replaces what followed it.
                if offset < 0 or offset > image["received"] or offset + len(chunk) > image["size"] or image["state"] != "uploading":
                    raise Reply(409)
                if used(user) - (image["received"] - offset) + len(chunk) > accounts[user]["quota"]:
                    raise Reply(507)
                with open(image["path"], "r+b") as f:
                    f.truncate(offset)
                    f.seek(offset)
                    f.write(chunk)
                image["received"] = offset + len(chunk)
                return {"backup": image_view(image_id)}
            if action == "/content" and method == "GET":
                start = 0
                match_range = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
                if match_range:
                    start = int(match_range.group(1))
                with open(image["path"], "rb") as f:
                    f.seek(start)
                    content = f.read()
                if match_range:
                    return 206, content, "application/octet-stream", [("Content-Range", "bytes %d-%d/%d" % (start, image["size"] - 1, image["size"]))]
                return 200, content, "application/octet-stream"
            if action == "/finish" and method == "POST":
                self.json()
                if image["state"] == "uploading":
                    if image["received"] != image["size"]:
                        raise Reply(409)
                    image["state"] = "verified" if sha256_file(image["path"]) == image["sha256"] else "verification_failed"
                if image["state"] == "verification_failed":
                    raise Reply(409)
                return {"backup": image_view(image_id, "id", "state", "sha256", "size")}
            if action == "/delete" and method == "POST":
                if self.json().get("id") != image_id:
                    raise Reply(400)
                os.remove(image["path"])
                del images[image_id]
                return {}
            if action == "/recovery" and method == "POST":
                self.json()
                if image["state"] != "verified":
                    raise Reply(409)
                lease = secrets.token_hex(16)
                leases[lease] = image_id
                m = image["metadata"]
                return {"backup": dict(image_view(image_id, "id", "state", "size", "sha256"), key=image["key"], lease=lease, metadata={
                    "format_version": m.get("Version"), "image_format": m.get("ImageFormat"), "machine_uuid": m.get("Uuid"),
                    "plain_sha256": m.get("PlainSha256"), "plain_bytes": m.get("PlainBytes"), "expanded_bytes": m.get("ExpandedBytes")})}
        match = re.fullmatch(r"recovery/([a-f0-9]{32})/release", path)
        if match and method == "POST":
            self.json()
            if images.get(leases.get(match.group(1)), {}).get("user") != user:
                raise Reply(404)
            del leases[match.group(1)]
            return {}
        raise Reply(404)


def main():
    global data
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--account", action="append", default=[], help="USER:PASSWORD:QUOTA_BYTES[:pending]")
    parser.add_argument("--setup", help="setup file the update manifest describes")
    parser.add_argument("--version", default="0.0.0")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--data", default=data)
    parser.add_argument("--tls", default="/var/lib/milenex-standin")
    args = parser.parse_args()
    data = args.data
    for folder in ("uploads", "files", "images"):
        os.makedirs(os.path.join(data, folder), exist_ok=True)
    for spec in args.account:
        user, password, quota, *rest = spec.rsplit(":", 3) if spec.endswith(":pending") else spec.rsplit(":", 2)
        accounts[user] = {"password": password, "quota": int(quota), "approved": not rest}
    if args.setup:
        set_release(args.setup, args.version)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(args.tls, "server.pem"), os.path.join(args.tls, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("portal stand-in on https://127.0.0.1:%d/" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
