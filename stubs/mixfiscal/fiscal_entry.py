"""Stand-in for the MixFiscal API's fiscal entry routes (MivaNia's FiscalEntryService), joined to server.py.
Every request needs the header X-API-Key equal to the data file's token (or --token).
POST /v1/coletor/xml                              a list of {"xml": "<NF-e XML>"}: each note is read and kept as
                                                  CLASSIFICADO for the company of its recipient
GET  /v1/nfe/dados-essenciais/chaves-acesso?status=&page=&limit=
                                                  the kept notes with that status: cnpj_empresa, chave_acesso, status
GET  /v1/nfe/dados-essenciais/{chave}             the note in MixFiscal's document shape (DocumentoFiscal, Emitente,
                                                  Destinatario, Itens, DUPLICATAS)
POST /v1/nfe/dados-essenciais/chaves-acesso/status  a list of {cnpj_empresa, chave_acesso, status}; an unknown note
                                                  answers 404 nota_escrituracao_nao_disponivel
Notes live in memory for the life of the server.
"""
import json
import re
import threading
import xml.etree.ElementTree as ET
from urllib.parse import parse_qs, urlparse

from sped import read_body

LOCK = threading.Lock()
PREFIX = "/v1/nfe/dados-essenciais/"


def child(element, name):
    for item in list(element) if element is not None else []:
        if item.tag.split("}")[-1].lower() == name.lower():
            return item
    return None


def text(element, name):
    found = child(element, name)
    return (found.text or "").strip() if found is not None else ""


def number(element, name):
    value = text(element, name)
    return float(value) if value else None


def digits(value):
    return re.sub(r"[^0-9]", "", value or "")


def first_variant(group):
    children = list(group) if group is not None else []
    return next((c for c in children if len(c)), children[0] if children else None)


def mix_date(value):
    match = re.match(r"(\d{4})-(\d{2})-(\d{2})", value or "")
    return match.group(3) + match.group(2) + match.group(1) if match else value


def read_note(xml):
    """The note as MixFiscal answers it after classifying the uploaded XML."""
    root = ET.fromstring(xml)
    inf = next(e for e in root.iter() if e.tag.split("}")[-1] == "infNFe")
    ide, emit, dest = child(inf, "ide"), child(inf, "emit"), child(inf, "dest")
    total = child(child(inf, "total"), "ICMSTot")
    key = digits(inf.get("Id"))[-44:]
    items = []
    for det in [e for e in inf if e.tag.split("}")[-1] == "det"]:
        prod, tax = child(det, "prod"), child(det, "imposto")
        icms, pis, cofins = (first_variant(child(tax, n)) for n in ("ICMS", "PIS", "COFINS"))
        ean = text(prod, "cEAN")
        items.append({
            "NUM_ITEM": int(det.get("nItem", "0")), "COD_ITEM": text(prod, "cProd"),
            "COD_BARRA": "" if ean.upper() == "SEM GTIN" else ean, "DESCR_ITEM": text(prod, "xProd"),
            "QTD": number(prod, "qCom"), "UNID": text(prod, "uCom"), "VL_UNIT": number(prod, "vUnCom"),
            "VL_ITEM": number(prod, "vProd"), "CFOP": digits(text(prod, "CFOP")), "NCM": digits(text(prod, "NCM")),
            "CST_ICMS": digits(text(icms, "CST")).zfill(3)[-3:] if text(icms, "CST") else "",
            "VL_BC_ICMS": number(icms, "vBC"), "ALIQ_ICMS": number(icms, "pICMS"), "VL_ICMS": number(icms, "vICMS"),
            "CST_PIS": text(pis, "CST"), "CST_COFINS": text(cofins, "CST")})
    duplicates = [{"NDUP": text(d, "nDup"), "DVENC": text(d, "dVenc"), "VDUP": number(d, "vDup")}
                  for d in inf.iter() if d.tag.split("}")[-1] == "dup"]
    return {
        "DocumentoFiscal": {"CHV_NFE": key, "COD_MOD": text(ide, "mod"), "NUM_DOC": text(ide, "nNF"),
                            "SER": text(ide, "serie"), "DT_DOC": mix_date(text(ide, "dhEmi") or text(ide, "dEmi")),
                            "VL_DOC": number(total, "vNF"), "VL_MERC": number(total, "vProd"),
                            "VL_BC_ICMS": number(total, "vBC"), "VL_ICMS": number(total, "vICMS")},
        "Emitente": {"CNPJ_CPF": digits(text(emit, "CNPJ") or text(emit, "CPF")), "X_NOME": text(emit, "xNome")},
        "Destinatario": {"CNPJ_CPF": digits(text(dest, "CNPJ") or text(dest, "CPF")), "X_NOME": text(dest, "xNome")},
        "Itens": items,
        "DUPLICATAS": duplicates}


def handle(handler, method):
    """Answers the routes above; False when the path is not one of them."""
    url = urlparse(handler.path)
    if url.path != "/v1/coletor/xml" and not url.path.startswith(PREFIX):
        return False
    with open(handler.server.data_path, encoding="utf-8") as f:
        token = handler.server.token or json.load(f).get("token", "")
    if not token or handler.headers.get("X-API-Key", "") != token:
        handler.reply(401, {"error": "unauthorized", "message": "Token de API invalido ou ausente."})
        return True
    body = None
    if method == "POST":
        try:
            body = json.loads(read_body(handler) or b"null")
        except ValueError:
            handler.reply(400, {"error": "bad_request", "message": "JSON invalido."})
            return True
    with LOCK:
        notes = handler.server.__dict__.setdefault("fiscal_entry_notes", {})
        handler.reply(*route(notes, method, url.path, parse_qs(url.query), body))
    return True


def route(notes, method, path, query, body):
    if path == "/v1/coletor/xml" and method == "POST":
        try:
            read = [read_note(item["xml"]) for item in body]
        except (TypeError, KeyError, StopIteration, ET.ParseError, ValueError):
            return 400, {"error": "bad_request", "message": "Envie uma lista de {\"xml\": \"...\"} com NF-e validas."}
        for note in read:
            notes[note["DocumentoFiscal"]["CHV_NFE"]] = {"status": "CLASSIFICADO", "note": note}
        return 200, {"recebidos": len(read)}
    if path == PREFIX + "chaves-acesso" and method == "GET":
        status = query.get("status", ["CLASSIFICADO"])[0]
        page, limit = int(query.get("page", ["1"])[0]), int(query.get("limit", ["100"])[0])
        keys = [{"cnpj_empresa": n["note"]["Destinatario"]["CNPJ_CPF"], "chave_acesso": k, "status": n["status"]}
                for k, n in sorted(notes.items()) if n["status"] == status]
        return 200, keys[(page - 1) * limit:page * limit]
    if path == PREFIX + "chaves-acesso/status" and method == "POST":
        if not isinstance(body, list):
            return 400, {"error": "bad_request", "message": "Envie uma lista de status."}
        unknown = [i.get("chave_acesso") for i in body if i.get("chave_acesso") not in notes]
        if unknown:
            return 404, {"error": "nota_escrituracao_nao_disponivel", "chaves": unknown}
        for item in body:
            notes[item["chave_acesso"]]["status"] = item.get("status", "")
        return 200, {"atualizados": len(body)}
    key = path[len(PREFIX):]
    if method == "GET" and key in notes:
        return 200, notes[key]["note"]
    return 404, {"error": "not_found", "message": "Nota nao encontrada: " + key}
