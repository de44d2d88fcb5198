#!/usr/bin/env python3
"""Stand-in for the RemoteEngine (sends CORE jobs to the store machines):
POST /api/core/jobs        (Authorization: Bearer <One job ticket>, JSON job {jobId, capability, mode, payload, ...})
                           keeps the job and answers {jobId, status: "queued", message}
GET  /api/core/jobs/{id}   answers the kept job {jobId, status, message, result} or 404.
Jobs live in memory for the life of the process.
usage: server.py --port N
"""
import argparse
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

JOBS = {}
LOCK = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            chunk = self.rfile.read(size + 2)[:size]
            if size == 0:
                return body
            body += chunk

    def do_POST(self):
        if self.path.rstrip("/") != "/api/core/jobs":
            return self.reply(404, {"message": "Rota desconhecida."})
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or not auth[7:].strip():
            return self.reply(401, {"message": "Job ticket ausente."})
        try:
            job = json.loads(self.read_body() or b"{}")
        except ValueError:
            return self.reply(400, {"message": "Corpo JSON invalido."})
        job_id = str(job.get("jobId") or "").strip()
        if not job_id or not job.get("capability"):
            return self.reply(400, {"message": "jobId e capability sao obrigatorios."})
        with LOCK:
            JOBS[job_id] = {"jobId": job_id, "status": "queued", "message": "Job recebido pelo Remote Engine.",
                            "result": None, "job": job}
            state = dict(JOBS[job_id])
        state.pop("job")
        self.reply(202, state)

    def do_GET(self):
        prefix = "/api/core/jobs/"
        job_id = unquote(self.path[len(prefix):].split("?")[0]) if self.path.startswith(prefix) else ""
        with LOCK:
            state = dict(JOBS[job_id]) if job_id in JOBS else None
        if state is None:
            return self.reply(404, {"message": "Job nao encontrado."})
        state.pop("job")
        self.reply(200, state)

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    args = parser.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
