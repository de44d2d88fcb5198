"""Garrobex One stand-in, Core's part: sign-in with 2FA, business-group access context, job tickets.

Data (keys of the stand-in's data file):
  businessGroups [{id, name, principalCnpj, storeId, products, stores [{id, name, cnpj, gestoresBranch}]}]
  users          [{id, email, name, password, staff, twoFactor, groups [businessGroupId], permissions,
                   gestores {userId, personId, login} | null}]   (staff users reach every business group)
Routes (Core.Infrastructure.One.OneCoreClient):
  POST /api/auth/login {email, password, productCode} -> {accessToken, expiresAt} | {requiresTwoFactor, challengeId}
  POST /api/auth/2fa/challenges/{id}/verify {code}    -> {accessToken, expiresAt}
  GET  /api/auth/access-context?productCode=&businessGroupId=  (Bearer access token) -> access context
  POST /api/core/job-tickets {jobId, capability, cnpj, storeId, targetBusinessGroupId} (Bearer access token) -> ticket
  GET  /api/core/job-tickets/current  (Bearer job ticket) -> what the ticket was issued for
A 2FA code is "sent" by appending {email, challengeId, code} as a JSON line to the outbox file (--outbox),
or by printing it when there is none. Tokens, challenges and tickets live in memory.
"""
import json
import re
import secrets
import time
from datetime import datetime, timezone
from urllib.parse import parse_qs, urlparse

TOKEN_SECONDS = 8 * 3600
CHALLENGE_SECONDS = 300
TICKET_SECONDS = 900

tokens, challenges, tickets = {}, {}, {}


def _expires(seconds):
    at = time.time() + seconds
    return at, datetime.fromtimestamp(at, timezone.utc).isoformat()


def _bearer(handler, table):
    value = handler.headers.get("Authorization") or ""
    value = value[7:].strip() if value.lower().startswith("bearer ") else value.strip()
    entry = table.get(value)
    return entry if entry and entry["until"] > time.time() else None


def _user_groups(data, user):
    groups = data.get("businessGroups", [])
    return groups if user.get("staff") else [g for g in groups if g["id"] in user.get("groups", [])]


def _issue_token(data, user):
    token = secrets.token_urlsafe(32)
    until, expires_at = _expires(TOKEN_SECONDS)
    tokens[token] = {"userId": user["id"], "until": until}
    return {"accessToken": token, "requiresTwoFactor": False, "expiresAt": expires_at}


def login(handler, data, body):
    user = next((u for u in data.get("users", []) if u["email"].lower() == str(body.get("email", "")).lower()), None)
    if user is None or not secrets.compare_digest(user["password"], str(body.get("password", ""))):
        return 401, {"message": "E-mail ou senha invalidos no One."}
    if not user.get("twoFactor"):
        return 200, _issue_token(data, user)
    challenge_id, code = secrets.token_hex(8), "%06d" % secrets.randbelow(1000000)
    until, _ = _expires(CHALLENGE_SECONDS)
    challenges[challenge_id] = {"userId": user["id"], "code": code, "until": until}
    line = json.dumps({"email": user["email"], "challengeId": challenge_id, "code": code})
    if handler.server.outbox:
        with open(handler.server.outbox, "a", encoding="utf-8") as f:
            f.write(line + "\n")
    else:
        print(line, flush=True)
    return 200, {"accessToken": "", "requiresTwoFactor": True, "challengeId": challenge_id}


def verify(data, challenge_id, body):
    challenge = challenges.get(challenge_id)
    if challenge is None or challenge["until"] < time.time() or not secrets.compare_digest(challenge["code"], str(body.get("code", ""))):
        return 401, {"message": "Codigo de verificacao invalido ou expirado."}
    del challenges[challenge_id]
    user = next(u for u in data["users"] if u["id"] == challenge["userId"])
    return 200, _issue_token(data, user)


def access_context(handler, data, query):
    entry = _bearer(handler, tokens)
    if entry is None:
        return 401, {"message": "Sessao One invalida ou expirada. Entre novamente."}
    user = next(u for u in data["users"] if u["id"] == entry["userId"])
    groups = _user_groups(data, user)
    product = (query.get("productCode") or ["CORE"])[0]
    wanted = (query.get("businessGroupId") or [None])[0]
    if wanted is not None:
        group = next((g for g in groups if str(g["id"]) == wanted), None)
        if group is None:
            return 403, {"message": "Grupo empresarial nao autorizado para este usuario no One."}
    else:
        group = groups[0] if len(groups) == 1 else None
    context = {
        "userId": user["id"], "email": user["email"], "name": user.get("name", ""), "isStaff": bool(user.get("staff")),
        "businessGroups": [{"id": g["id"], "name": g["name"]} for g in groups],
        "requiresTenantSelection": group is None and len(groups) > 1,
        "productEnabled": any(product in g.get("products", []) for g in ([group] if group else groups)),
        "gestores": user.get("gestores"),
    }
    if group is not None:
        context.update(businessGroupId=group["id"], principalCnpj=group.get("principalCnpj"), storeId=group.get("storeId"),
                       stores=group.get("stores", []), permissions=user.get("permissions", []))
    return 200, context


def issue_ticket(handler, data, body):
    entry = _bearer(handler, tokens)
    if entry is None:
        return 401, {"message": "Sessao One invalida ou expirada. Entre novamente."}
    if not body.get("jobId") or not body.get("capability"):
        return 400, {"message": "Informe jobId e capability do job."}
    user = next(u for u in data["users"] if u["id"] == entry["userId"])
    target = body.get("targetBusinessGroupId")
    groups = _user_groups(data, user)
    if target is not None and all(g["id"] != target for g in groups):
        return 403, {"message": "Grupo empresarial nao autorizado para este usuario no One."}
    group = next((g for g in groups if g["id"] == target), groups[0] if len(groups) == 1 else None)
    ticket = secrets.token_urlsafe(32)
    until, expires_at = _expires(TICKET_SECONDS)
    claims = {"ticket": ticket, "jobId": body["jobId"], "capability": body["capability"], "oneUserId": user["id"],
              "businessGroupId": group["id"] if group else None, "cnpj": body.get("cnpj"),
              "storeId": body.get("storeId"), "expiresAt": expires_at}
    tickets[ticket] = dict(claims, until=until)
    return 200, claims


def current_ticket(handler):
    entry = _bearer(handler, tickets)
    if entry is None:
        return 401, {"message": "Job ticket invalido ou expirado."}
    return 200, {k: v for k, v in entry.items() if k != "until"}


def handle(handler, method, body):
    """Answers Core's routes: (status, body), or None when the path is not one of them."""
    url = urlparse(handler.path)
    path, data = url.path.rstrip("/"), handler.server.data
    body = body if isinstance(body, dict) else {}
    if method == "POST" and path == "/api/auth/login":
        return login(handler, data, body)
    match = re.fullmatch(r"/api/auth/2fa/challenges/([^/]+)/verify", path)
    if method == "POST" and match:
        return verify(data, match.group(1), body)
    if method == "GET" and path == "/api/auth/access-context":
        return access_context(handler, data, parse_qs(url.query))
    if method == "POST" and path == "/api/core/job-tickets":
        return issue_ticket(handler, data, body)
    if method == "GET" and path == "/api/core/job-tickets/current":
        return current_ticket(handler)
    return None
