"""Garrobex One stand-in, the migration catalog the CORE reads.

Data (key of the stand-in's data file):
  migrationCatalog {legacyErps [{id, name, versions [{id, label, databaseType}]}],
                    querySets [{id, name, legacyErpId, legacyErpVersionId, importType, contractVersion,
                                versions [{id, version, publishedAt, sql}]}]}
Routes (Core.Infrastructure.One.OneCoreClient), both with the Bearer access token of a signed-in user:
  GET /api/core/migration/catalog?productCode=&erp=            -> {legacyErps, querySets} without the SQL;
                                                                  erp (id or name) narrows the ERPs
  GET /api/core/migration/query-sets/{id}/versions/{version}   -> that version with its SQL and ERP names
"""
import re
from urllib.parse import parse_qs, urlparse

import core_access


def catalog(data, query):
    source = data.get("migrationCatalog", {})
    erp = (query.get("erp") or [""])[0].strip().lower()
    erps = [e for e in source.get("legacyErps", []) if not erp or erp in (e["id"].lower(), e["name"].lower())]
    ids = {e["id"] for e in erps}
    sets = [dict(s, versions=[{k: v for k, v in version.items() if k != "sql"} for version in s["versions"]])
            for s in source.get("querySets", []) if s["legacyErpId"] in ids]
    return 200, {"legacyErps": erps, "querySets": sets}


def query_version(data, set_id, number):
    source = data.get("migrationCatalog", {})
    query_set = next((s for s in source.get("querySets", []) if s["id"] == set_id), None)
    version = query_set and next((v for v in query_set["versions"] if v["version"] == number), None)
    if version is None:
        return 404, {"message": "Versao %d do query set %s nao encontrada no One." % (number, set_id)}
    erp = next(e for e in source["legacyErps"] if e["id"] == query_set["legacyErpId"])
    erp_version = next(v for v in erp["versions"] if v["id"] == query_set["legacyErpVersionId"])
    return 200, {"querySetId": query_set["id"], "queryVersionId": version["id"], "version": number,
                 "name": query_set["name"], "importType": query_set["importType"],
                 "contractVersion": query_set["contractVersion"], "legacyErpId": erp["id"],
                 "legacyErpVersionId": erp_version["id"], "legacyErpName": erp["name"],
                 "legacyErpVersionLabel": erp_version["label"], "databaseType": erp_version["databaseType"],
                 "publishedAt": version.get("publishedAt"), "sql": version["sql"]}


def handle(handler, method, body):
    """Answers the catalog routes: (status, body), or None when the path is not one of them."""
    url = urlparse(handler.path)
    path = url.path.rstrip("/")
    match = re.fullmatch(r"/api/core/migration/query-sets/([^/]+)/versions/(\d+)", path)
    if method != "GET" or not (path == "/api/core/migration/catalog" or match):
        return None
    if core_access._bearer(handler, core_access.tokens) is None:
        return 401, {"message": "Sessao One invalida ou expirada. Entre novamente."}
    if match:
        return query_version(handler.server.data, match.group(1), int(match.group(2)))
    return catalog(handler.server.data, parse_qs(url.query))
