#!/usr/bin/env python3
"""Stand-in for the MixFiscal API (product tax data provider), consulta routes only:
GET /v1/consultas/produtos_mix/icms?ufSaida=&saida=&version=v2&ean=|descricao=[&cnpj_empresa=]
GET /v1/consultas/produtos_mix/pis?ean=&version=v2
Answers with the ICMS / PIS rows of a JSON data file: {"token": "...", "icms": [row...], "pis": [row...]}.
A row is found by its "prod_ean" (leading zeros ignored; a row may name the EAN it answers for in
"ean_consulta" instead) or by a piece of its "descritivo_produto"; ICMS rows with "uf_origem" must
match ufSaida. Every request needs the header X-API-Key equal to the file's token (or --token).
SPED and pricing intake routes: see sped.py. Fiscal entry (NF-e upload, classified notes, status): fiscal_entry.py. Returns of the 0200 catalogue: see returns.py.
usage: server.py --port N [--data FILE] [--token TOKEN] [--store FILE]
"""
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

import returns
import fiscal_entry
import sped

HERE = os.path.dirname(os.path.abspath(__file__))


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def ean_of(row):
    return str(row.get("ean_consulta") or row.get("prod_ean") or "").lstrip("0")


def find(rows, query, uf=None):
    ean = query.get("ean", [""])[0].strip().lstrip("0")
    text = query.get("descricao", [""])[0].strip().lower()
    found = []
    for row in rows:
        if uf and row.get("uf_origem") and row["uf_origem"].upper() != uf.upper():
            continue
        if ean and ean_of(row) == ean:
            found.append(row)
        elif not ean and text and text in str(row.get("descritivo_produto", "")).lower():
            found.append(row)
    return found


class Handler(BaseHTTPRequestHandler):
    # keep-alive answers: .NET's HttpClient loses some answers of a server that closes after each one
    protocol_version = "HTTP/1.1"

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if fiscal_entry.handle(self, "GET") or returns.handle(self) or sped.handle(self, "GET"):
            return
        url = urlparse(self.path)
        data = load(self.server.data_path)
        token = self.server.token or data.get("token", "")
        if not token or self.headers.get("X-API-Key", "") != token:
            return self.reply(401, {"error": "unauthorized", "message": "Token de API invalido ou ausente."})
        query = parse_qs(url.query)
        if url.path == "/v1/consultas/produtos_mix/icms":
            if not query.get("ean") and not query.get("descricao"):
                return self.reply(400, {"error": "bad_request", "message": "Informe ean ou descricao."})
            return self.reply(200, find(data.get("icms", []), query, query.get("ufSaida", [""])[0]))
        if url.path == "/v1/consultas/produtos_mix/pis":
            return self.reply(200, find(data.get("pis", []), query))
        self.reply(404, {"error": "not_found", "message": "Rota desconhecida: " + url.path})

    def do_POST(self):
        vars(self).pop("body", None)  # a kept-alive connection's previous request
        self.body = sped.read_body(self)  # read once, so that an early answer leaves no body on the connection
        if not (fiscal_entry.handle(self, "POST") or sped.handle(self, "POST")):
            self.reply(404, {"error": "not_found", "message": "Rota desconhecida: " + self.path})

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", default=os.path.join(HERE, "data.json"))
    parser.add_argument("--token", default="")
    parser.add_argument("--store", default="")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.data_path, server.token, server.store_path = args.data, args.token, args.store
    server.serve_forever()


if __name__ == "__main__":
    main()
