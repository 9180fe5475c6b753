#!/usr/bin/env python3
"""Stand-in for the SELRABEX YAM metrics backend, which can't be had here: a small server on 127.0.0.1.
usage: backend.py PORT TOKEN
POST /api/metrics/ingest with "Authorization: Bearer TOKEN" (401 for another token): the JSON body is
appended to .backend/ingest.jsonl beside this file and summed up in one printed line."""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, TOKEN = int(sys.argv[1]), sys.argv[2]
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

    def do_POST(self):
        raw = self.body()
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.answer(401, {"error": "invalid token"})
        if self.path != "/api/metrics/ingest":
            return self.answer(404, {"error": "not found"})
        p = json.loads(raw)
        with open(os.path.join(STATE, "ingest.jsonl"), "a") as f:
            f.write(json.dumps(p) + "\n")
        h = p["host"]
        print(f"ingest {p['machine_id']} cpu {h['cpu_pct']}% ram {h['ram_used_mb']}/{h['ram_total_mb']}MB"
              f" postgres {[(x['instance'], x['connections']) for x in p['postgres']]}"
              f" services {[(x['name'], x['status']) for x in p['services']]}"
              f" docker {[(x['name'], x['state']) for x in p['docker']]}", flush=True)
        self.answer(200, {"ok": True})


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
