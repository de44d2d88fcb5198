#!/usr/bin/env python3
"""Stand-in for the RemoteEngine (sends CORE jobs to the store machines):
POST /api/core/jobs        (Authorization: Bearer <One job ticket>, JSON job {jobId, capability, mode, payload, ...})
                           keeps the job and answers {jobId, status: "queued", message}
GET  /api/core/jobs/{id}   answers the kept job {jobId, status, message, result} or 404.
Jobs live in memory for the life of the process.
With --core-url (a GarrobexEngine is connected for the store) the job is run as the store side would,
as its payload says, and ends completed or error:
  payload.endpoint      POST {core-url}{endpoint} with payload.request (header X-Core-Remote-Job: true);
                        the answer is the job's result.
  payload.callbackPath  runs payload.sql (payload.parameters) on an SQLite copy of the legacy ERP tables
                        (--legacy-data {tables: {name: [rows]}}) and POSTs {status, message, columns, rows,
                        context: payload.context} to {core-url}{callbackPath} with the job ticket as bearer.
Without --core-url jobs stay queued.
usage: server.py --port N [--core-url URL] [--legacy-data legacy.json]
"""
import argparse
import json
import sqlite3
import threading
import urllib.error
import urllib.request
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
        if self.server.core_url:
            threading.Thread(target=run_job, args=(self.server, job_id, job, auth[7:].strip()), daemon=True).start()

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


def set_state(job_id, status, message, result=None):
    with LOCK:
        JOBS[job_id].update(status=status, message=message, result=result)


def post(url, body, headers):
    request = urllib.request.Request(url, json.dumps(body).encode("utf-8"), method="POST",
                                     headers=dict(headers, **{"Content-Type": "application/json"}))
    try:
        with urllib.request.urlopen(request, timeout=60) as response:
            return True, json.loads(response.read() or b"null")
    except urllib.error.HTTPError as error:
        text = error.read().decode("utf-8", "replace")
        try:
            answer = json.loads(text)
        except ValueError:
            answer = None
        message = answer.get("message") if isinstance(answer, dict) else None
        return False, message or "HTTP %d: %s" % (error.code, text[:500])
    except (OSError, ValueError) as error:
        return False, str(error)


def run_query(legacy_data, sql, parameters):
    db = sqlite3.connect(":memory:")
    try:
        for table, rows in (legacy_data.get("tables") or {}).items():
            columns = list(rows[0]) if rows else []
            db.execute('create table "%s" (%s)' % (table, ", ".join('"%s"' % c for c in columns)))
            db.executemany('insert into "%s" values (%s)' % (table, ", ".join("?" * len(columns))),
                           [[row.get(c) for c in columns] for row in rows])
        cursor = db.execute(sql, parameters if isinstance(parameters, dict) else ())
        columns = [d[0] for d in cursor.description or []]
        return columns, [dict(zip(columns, row)) for row in cursor.fetchall()]
    finally:
        db.close()


def run_job(server, job_id, job, ticket):
    payload = job.get("payload") if isinstance(job.get("payload"), dict) else {}
    set_state(job_id, "running", "Job em execucao no GarrobexEngine.")
    if payload.get("endpoint"):
        ok, answer = post(server.core_url + payload["endpoint"], payload.get("request") or {}, {"X-Core-Remote-Job": "true"})
        return set_state(job_id, "completed", "Job concluido.", answer) if ok else set_state(job_id, "error", answer)
    if payload.get("callbackPath"):
        try:
            columns, rows = run_query(server.legacy_data, payload.get("sql") or "", payload.get("parameters"))
            body = {"status": "completed", "message": "%d linhas lidas." % len(rows), "columns": columns, "rows": rows}
        except sqlite3.Error as error:
            body = {"status": "error", "message": "Consulta falhou no banco legado: %s" % error, "columns": [], "rows": []}
        body["context"] = payload.get("context")
        ok, answer = post(server.core_url + payload["callbackPath"], body, {"Authorization": "Bearer " + ticket})
        if ok and body["status"] == "completed":
            return set_state(job_id, "completed", body["message"], answer)
        return set_state(job_id, "error", answer if not ok else body["message"], answer if ok else None)
    set_state(job_id, "error", "Payload do job sem endpoint nem callbackPath.")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--core-url", default="")
    parser.add_argument("--legacy-data")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.core_url = args.core_url.rstrip("/")
    server.legacy_data = {}
    if args.legacy_data:
        with open(args.legacy_data, encoding="utf-8") as f:
            server.legacy_data = json.load(f)
    server.serve_forever()


if __name__ == "__main__":
    main()
