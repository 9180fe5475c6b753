#!/usr/bin/env python3
"""Stand-in for the SELRABEX YAM metrics backend and release hub, which can't be had here: a small server on 127.0.0.1.
usage: backend.py PORT TOKEN [RELEASES_DIR]
POST /api/metrics/ingest with "Authorization: Bearer TOKEN" (401 for another token): the JSON body is
appended to .backend/ingest.jsonl beside this file and summed up in one printed line.
POST /api/monitors/discover (same token) {machine_id, hosts}: answers {"discovered", "added": how many were new}.
POST /api/clients/check-update {hardware, machine_id, version}: the newest RELEASES_DIR/<hardware>/<version>.zip
newer than version, with its download address (GET) and sha256."""
import hashlib, json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, TOKEN = int(sys.argv[1]), sys.argv[2]
RELEASES = sys.argv[3] if len(sys.argv) > 3 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "releases")
MONITORED = set()
STATE = os.path.join(os.path.dirname(os.path.abspath(__file__)), ".backend")
os.makedirs(STATE, exist_ok=True)


class Handler(BaseHTTPRequestHandler):
    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while True:  # JsonContent is sent chunked
            size = int(self.rfile.readline().split(b";")[0], 16)
            if size == 0:
                while self.rfile.readline().strip():
                    pass
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def answer(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = os.path.join(RELEASES, *self.path.split("/")[2:])
        if not self.path.startswith("/releases/") or not os.path.isfile(path):
            return self.answer(404, {"error": "not found"})
        data = open(path, "rb").read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        p = json.loads(self.body())
        if self.path == "/api/clients/check-update":
            return self.answer(200, check_update(p))
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.answer(401, {"error": "invalid token"})
        if self.path == "/api/monitors/discover":
            new = set(p["hosts"]) - MONITORED
            MONITORED.update(new)
            print(f"discover {p['machine_id']} {p['hosts']} added {sorted(new)}", flush=True)
            return self.answer(200, {"discovered": len(p["hosts"]), "added": len(new)})
        if self.path != "/api/metrics/ingest":
            return self.answer(404, {"error": "not found"})
        with open(os.path.join(STATE, "ingest.jsonl"), "a") as f:
            f.write(json.dumps(p) + "\n")
        h = p["host"]
        print(f"ingest {p['machine_id']} cpu {h['cpu_pct']}% ram {h['ram_used_mb']}/{h['ram_total_mb']}MB"
              f" postgres {[(x['instance'], x['connections']) for x in p['postgres']]}"
              f" services {[(x['name'], x['status']) for x in p['services']]}"
              f" docker {[(x['name'], x['state']) for x in p['docker']]}", flush=True)
        self.answer(200, {"ok": True})


def version(v):
    return tuple(int(n) for n in re.findall(r"\d+", v))


def check_update(p):
    folder = os.path.join(RELEASES, os.path.basename(p["hardware"]))
    zips = [f for f in os.listdir(folder) if f.endswith(".zip")] if os.path.isdir(folder) else []
    newer = sorted((f for f in zips if version(f[:-4]) > version(p["version"])), key=lambda f: version(f[:-4]))
    if not newer:
        return {"update_available": False}
    name = newer[-1]
    digest = hashlib.sha256(open(os.path.join(folder, name), "rb").read()).hexdigest()
    return {"update_available": True, "latest_version": name[:-4], "sha256": "sha256:" + digest,
            "download_url": f"http://127.0.0.1:{PORT}/releases/{os.path.basename(folder)}/{name}"}


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
