#!/usr/bin/env python3
"""Stand-in for Garrobex One, the sign-in service (tenants, stores, activation tokens, users).

Plain python3 (standard library), bound to 127.0.0.1. Answers from its JSON data file:
  tenants          [{id, name, storeId, cnpjs, sync{intervalMinutes,batchSize}, remoteEngine{url,apiVersion,apiKey}}]
  activationTokens [{token, tenantId}]
  users            [...] (for Core's One sign-in)
One route per call the code makes:
  POST /api/engine/activate {token, machineId}  (TorveRa DiagnosticsReader.SaveOneActivationTokenAsync)
      -> {success, data: ActivationData, error}; a new engine token is issued for each activation.
  Core's sign-in, access context and job tickets: see core_access.py; the migration catalog: migration_catalog.py.
Usage: server.py --port N [--data data.json] [--outbox 2fa-outbox.jsonl]
"""
import argparse
import json
import os
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

import core_access
import migration_catalog


class Handler(BaseHTTPRequestHandler):
    def _send(self, status, body):
        payload = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def _json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return None

    def do_POST(self):
        if self.path.rstrip("/") == "/api/engine/activate":
            return self.activate(self._json())
        self.core("POST", self._json())

    def do_GET(self):
        self.core("GET", None)

    def core(self, method, body):
        answer = core_access.handle(self, method, body) or migration_catalog.handle(self, method, body)
        if answer is not None:
            return self._send(*answer)
        self._send(404, {"success": False, "data": None, "error": "Rota desconhecida: " + self.path})

    def activate(self, body):
        data = self.server.data
        if not isinstance(body, dict) or not body.get("token"):
            return self._send(400, {"success": False, "data": None, "error": "Informe o token de ativacao."})
        entry = next((t for t in data["activationTokens"] if t["token"] == body["token"]), None)
        tenant = entry and next((t for t in data["tenants"] if t["id"] == entry["tenantId"]), None)
        if tenant is None:
            return self._send(401, {"success": False, "data": None, "error": "Token de ativacao invalido ou expirado."})
        engine_token = secrets.token_urlsafe(32)
        host, port = self.server.server_address[:2]
        self._send(200, {"success": True, "error": None, "data": {
            "storeId": tenant["storeId"],
            "tenantCnpj": tenant["cnpjs"][0] if tenant["cnpjs"] else None,
            "tenantCnpjs": tenant["cnpjs"],
            "engineToken": engine_token,
            "oneBackendUrl": "http://%s:%d" % (host, port),
            "sync": tenant["sync"],
            "remoteEngine": tenant["remoteEngine"],
        }})

    def log_message(self, fmt, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"))
    parser.add_argument("--outbox")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.outbox = args.outbox
    with open(args.data, encoding="utf-8") as f:
        server.data = json.load(f)
    print("Garrobex One stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
