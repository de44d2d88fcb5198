"""Stand-in for the MixFiscal API's SPED and pricing intake routes (MivaNia's 0200 and pricing sends),
joined to server.py. Every request needs the header X-API-Key equal to the data file's token (or --token).
GET  /v1/cenarios                      the scenarios created so far (optional ?cnpj_empresa=)
POST /v1/cenarios                      creates a scenario from the posted fields; answers it with its new "codigo"
POST /v1/sped/0200_tabelaidentificacaoitens?apagarItems=S|N
                                       a list of items: S replaces the company's catalog, N adds/updates by cod_item
POST /v1/sped/<record>                 one SPED record object (0000, 0150, 0190, 0220), kept in arrival order
POST /v1/produtos | /v1/ofertas | /v1/ofertas/produtos   a list of pricing items, kept per company and cod_item (or idoferta)
GET  /v1/precos/liberados?cnpj_empresa=   the data file's "precos_liberados" rows of that company for products it
                                       posted to /v1/produtos, with preco_anterior = the posted valor_venda
Items without cnpj_empresa (or cod_item where it keys) are refused with 400. What was posted is kept in the
--store JSON file (default: none, memory only) so a test can read what arrived.
"""
import json
import threading
from urllib.parse import parse_qs, urlparse

LOCK = threading.Lock()
PRICING = {"produtos": "cod_item", "ofertas": "idoferta", "ofertas/produtos": "cod_item"}


def state(server):
    if not hasattr(server, "sped_state"):
        server.sped_state = {"cenarios": [], "0200": {}, "records": {}, "pricing": {}}
    return server.sped_state


def save(server):
    path = getattr(server, "store_path", "")
    if path:
        with open(path, "w", encoding="utf-8") as f:
            json.dump(server.sped_state, f, ensure_ascii=False, default=str)


def handle(handler, method):
    """Answers the routes above; False when the path is not one of them."""
    url = urlparse(handler.path)
    path = url.path[len("/v1/"):] if url.path.startswith("/v1/") else ""
    if not (path in ("cenarios", "precos/liberados") or path.startswith("sped/") or path in PRICING):
        return False
    with open(handler.server.data_path, encoding="utf-8") as f:
        token = handler.server.token or json.load(f).get("token", "")
    if not token or handler.headers.get("X-API-Key", "") != token:
        handler.reply(401, {"error": "unauthorized", "message": "Token de API invalido ou ausente."})
        return True
    query = parse_qs(url.query)
    body = None
    if method == "POST":
        try:
            body = json.loads(read_body(handler) or b"null")
        except ValueError:
            handler.reply(400, {"error": "bad_request", "message": "JSON invalido."})
            return True
    with LOCK:
        status, answer = route(handler.server, method, path, query, body)
        if method == "POST" and status < 300:
            save(handler.server)
    handler.reply(status, answer)
    return True


def read_body(handler):
    if hasattr(handler, "body"):
        return handler.body
    if handler.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    chunks = []
    while True:
        size = int(handler.rfile.readline().split(b";")[0].strip() or b"0", 16)
        if size == 0:
            handler.rfile.readline()
            return b"".join(chunks)
        chunks.append(handler.rfile.read(size))
        handler.rfile.readline()


def route(server, method, path, query, body):
    data = state(server)
    if path == "cenarios" and method == "GET":
        cnpj = query.get("cnpj_empresa", [""])[0]
        return 200, [s for s in data["cenarios"] if not cnpj or s.get("cnpj_empresa") == cnpj]
    if path == "precos/liberados" and method == "GET":
        cnpj = query.get("cnpj_empresa", [""])[0]
        with open(server.data_path, encoding="utf-8") as f:
            released = json.load(f).get("precos_liberados", [])
        posted = data["pricing"].get("produtos", {})
        return 200, [dict(r, preco_anterior=posted["%s|%s" % (cnpj, r["cod_item"])].get("valor_venda")) for r in released
                     if r.get("cnpj_empresa") == cnpj and "%s|%s" % (cnpj, r.get("cod_item")) in posted]
    if method != "POST":
        return 405, {"error": "method_not_allowed"}
    if path == "cenarios":
        if not isinstance(body, dict) or not body.get("cnpj_empresa") or not body.get("referencia"):
            return 400, {"error": "bad_request", "message": "Informe cnpj_empresa e referencia."}
        scenario = dict(body, codigo="CEN%04d" % (len(data["cenarios"]) + 1))
        data["cenarios"].append(scenario)
        return 201, scenario
    if path == "sped/0200_tabelaidentificacaoitens":
        if not isinstance(body, list) or any(not isinstance(i, dict) or not i.get("cnpj_empresa") or not i.get("cod_item") for i in body):
            return 400, {"error": "bad_request", "message": "Envie uma lista de itens com cnpj_empresa e cod_item."}
        replace = query.get("apagarItems", ["N"])[0].upper() == "S"
        for cnpj in {i["cnpj_empresa"] for i in body}:
            if replace:
                data["0200"][cnpj] = {}
        for item in body:
            data["0200"].setdefault(item["cnpj_empresa"], {})[str(item["cod_item"])] = item
        return 200, {"recebidos": len(body), "apagarItems": "S" if replace else "N"}
    if path.startswith("sped/"):
        if not isinstance(body, dict) or not body.get("cnpj_empresa", body.get("cnpj")):
            return 400, {"error": "bad_request", "message": "Envie um objeto com cnpj_empresa."}
        data["records"].setdefault(path, []).append(body)
        return 200, {"recebidos": 1}
    key = PRICING[path]
    if not isinstance(body, list) or any(not isinstance(i, dict) or not i.get(key) for i in body):
        return 400, {"error": "bad_request", "message": "Envie uma lista de itens com " + key + "."}
    for item in body:
        data["pricing"].setdefault(path, {})["%s|%s" % (item.get("cnpj_empresa", ""), item[key])] = item
    return 200, {"recebidos": len(body)}
