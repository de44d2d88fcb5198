"""Stand-in for the MixFiscal API's returns of the SPED 0200 catalogue (MivaNia's MixFiscalReturnCheckService),
joined to server.py. Every request needs the header X-API-Key equal to the data file's token (or --token).
GET /v1/sped/0200_tabelaidentificacaoitens/retornos/<module>?cnpj_empresa=&page=&limit=[&cod_item=]
    module: ncm_cest, icms_saida, icms_entrada, pis_cofins or ibs_cbs. Answers {"items": [...], "total": N}: the
    items of the data file's "retornos": {"<module>": [item...]} whose cnpj_empresa (digits) is the one asked for
    (and whose cod_item is, when given), one page of them (page from 1, limit items per page).
"""
import json
from urllib.parse import parse_qs, urlparse

PREFIX = "/v1/sped/0200_tabelaidentificacaoitens/retornos/"
MODULES = {"ncm_cest", "icms_saida", "icms_entrada", "pis_cofins", "ibs_cbs"}


def digits(value):
    return "".join(c for c in str(value or "") if c.isdigit())


def handle(handler):
    """Answers the route above; False when the path is not it."""
    url = urlparse(handler.path)
    if not url.path.startswith(PREFIX):
        return False
    with open(handler.server.data_path, encoding="utf-8") as f:
        data = json.load(f)
    token = handler.server.token or data.get("token", "")
    if not token or handler.headers.get("X-API-Key", "") != token:
        handler.reply(401, {"error": "unauthorized", "message": "Token de API invalido ou ausente."})
        return True
    module = url.path[len(PREFIX):]
    query = parse_qs(url.query)
    cnpj = digits(query.get("cnpj_empresa", [""])[0])
    if module not in MODULES or not cnpj:
        handler.reply(400 if module in MODULES else 404, {"error": "bad_request", "message": "Informe o modulo e cnpj_empresa."})
        return True
    try:
        page = max(1, int(query.get("page", ["1"])[0]))
        limit = max(1, int(query.get("limit", ["100"])[0]))
    except ValueError:
        handler.reply(400, {"error": "bad_request", "message": "page e limit devem ser numeros."})
        return True
    code = query.get("cod_item", [""])[0].strip()
    items = [i for i in data.get("retornos", {}).get(module, [])
             if digits(i.get("cnpj_empresa")) == cnpj and (not code or str(i.get("cod_item", "")).strip() == code)]
    handler.reply(200, {"items": items[(page - 1) * limit:page * limit], "total": len(items)})
    return True
