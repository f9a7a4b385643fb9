#!/usr/bin/env python3
"""Local stand-in for the app's hosted services, for runs and tests on machines without them.

This is NOT the real backend. It stands in for three hosts the app talks to:
  * the app's own web API (AppConfig.ApiBaseUrl): v1/auth/*, v1/users/me, v1/app/version,
    v1/integrations/codehub/handoff, v1/dashboard-lock/*, certificate-email.php,
    image-search.php, plus the AI tool routes served by ai_tools.py (see ROUTES-AI.md);
  * Firestore over REST: /v1/projects/{project}/databases/(default)/documents/...;
  * Firebase callable functions: /functions/{name} and /{project}/us-central1/{name}.
Operator-only routes (approve an account, set allowed tools, set a subscription for tests, read
the e-mails the stand-in would have sent) live under /_operator/. Nothing is e-mailed: mails are
printed to stdout and kept in an outbox.

Python 3 standard library only. Binds 127.0.0.1.
    python3 server.py [--port 5180] [--state state.json] [--app-key KEY]
Port also from env BELLALIO_STUB_PORT, state file from BELLALIO_STUB_STATE, app key from
BELLALIO_STUB_APP_KEY (when set, requests to the web API must carry X-BellaLio-App-Key).
"""

import argparse
import base64
import hashlib
import hmac
import html
import json
import os
import re
import secrets
import sys
import threading
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
try:  # AI tool routes are written separately; the server still starts without them.
    import ai_tools
except Exception as _ai_err:  # noqa: BLE001
    ai_tools = None
    print(f"[stub] ai_tools not loaded ({_ai_err}); no AI routes", flush=True)

ACCESS_TTL = int(os.environ.get("BELLALIO_STUB_ACCESS_TTL", "3600"))
SESSION_IDLE_TTL = 30 * 24 * 3600  # a session unused this long no longer blocks another device
OTP_TTL = 600
OTP_MAX_ATTEMPTS = 5
LOCK_CODE_TTL = 600
PBKDF2_ROUNDS = 100_000
PROTECTED_PROFILE_FIELDS = {"approved", "allowed_tools", "status", "subscription_active",
                            "subscription_plan", "active_session"}
PENDING_DEFAULTS = {"approved": {"booleanValue": False}, "allowed_tools": {"arrayValue": {"values": []}},
                    "status": {"stringValue": "pending"}, "subscription_active": {"booleanValue": False}}

LOCK = threading.RLock()
STATE = {}
STATE_PATH = None
APP_KEY = ""


def log(msg):
    print(f"[stub {datetime.now().strftime('%H:%M:%S')}] {msg}", flush=True)


def now():
    return time.time()


def rfc3339(ts=None):
    return datetime.fromtimestamp(ts if ts is not None else now(), timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


def fresh_state():
    return {"secret": secrets.token_hex(32), "users": {}, "emails": {}, "sessions": {}, "refresh": {},
            "otps": {}, "email_tokens": {}, "docs": {}, "outbox": [], "locks": {}, "handoffs": {},
            "images": [], "app_version": {"min_version_code": 0, "min_version_name": "", "download_url": "",
                                          "message": ""}}


def load_state():
    global STATE
    STATE = fresh_state()
    if STATE_PATH and os.path.exists(STATE_PATH):
        with open(STATE_PATH, encoding="utf-8") as f:
            STATE.update(json.load(f))
        log(f"state loaded from {STATE_PATH}")


def save_state():
    if not STATE_PATH:
        return
    tmp = STATE_PATH + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(STATE, f, indent=1)
    os.replace(tmp, STATE_PATH)


# ---------- passwords, tokens ----------

def hash_password(password, salt=None):
    salt = salt or secrets.token_hex(16)
    digest = hashlib.pbkdf2_hmac("sha256", password.encode(), bytes.fromhex(salt), PBKDF2_ROUNDS).hex()
    return f"pbkdf2_sha256${PBKDF2_ROUNDS}${salt}${digest}"


def check_password(password, stored):
    _, _, salt, digest = stored.split("$")
    return hmac.compare_digest(hash_password(password, salt).split("$")[3], digest)


def sha(text):
    return hashlib.sha256(text.encode()).hexdigest()


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def make_jwt(payload):
    head = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}, separators=(",", ":")).encode())
    body = b64url(json.dumps(payload, separators=(",", ":")).encode())
    sig = hmac.new(STATE["secret"].encode(), f"{head}.{body}".encode(), hashlib.sha256).digest()
    return f"{head}.{body}.{b64url(sig)}"


def read_jwt(token):
    try:
        head, body, sig = token.split(".")
        want = hmac.new(STATE["secret"].encode(), f"{head}.{body}".encode(), hashlib.sha256).digest()
        if not hmac.compare_digest(b64url_decode(sig), want):
            return None
        return json.loads(b64url_decode(body))
    except Exception:  # noqa: BLE001
        return None


class ApiError(Exception):
    def __init__(self, status, body):
        super().__init__(str(body))
        self.status, self.body = status, body


def detail(status, code):
    return ApiError(status, {"detail": code})


def authenticate(token):
    """Returns (user, session) for a bearer token or raises ApiError(401, detail code)."""
    if not token:
        raise detail(401, "not_authenticated")
    claims = read_jwt(token)
    if not claims:
        raise detail(401, "invalid_token")
    if claims.get("exp", 0) <= now():
        raise detail(401, "token_expired")
    session = STATE["sessions"].get(claims.get("sid", ""))
    user = STATE["users"].get(claims.get("sub", ""))
    if not session or not user:
        raise detail(401, "invalid_session")
    if session.get("revoked"):
        raise detail(401, "session_revoked_other_device")
    session["last_seen"] = now()
    return user, session


# ---------- Firestore values ----------

def to_value(v):
    if isinstance(v, bool):
        return {"booleanValue": v}
    if isinstance(v, int):
        return {"integerValue": str(v)}
    if isinstance(v, float):
        return {"doubleValue": v}
    if v is None:
        return {"nullValue": None}
    if isinstance(v, (list, tuple)):
        return {"arrayValue": {"values": [to_value(x) for x in v]}}
    if isinstance(v, dict):
        return {"mapValue": {"fields": {k: to_value(x) for k, x in v.items()}}}
    return {"stringValue": str(v)}


def from_value(v):
    if "stringValue" in v:
        return v["stringValue"]
    if "booleanValue" in v:
        return bool(v["booleanValue"])
    if "integerValue" in v:
        return int(v["integerValue"])
    if "doubleValue" in v:
        return float(v["doubleValue"])
    if "timestampValue" in v:
        return v["timestampValue"]
    if "arrayValue" in v:
        return [from_value(x) for x in v["arrayValue"].get("values", [])]
    if "mapValue" in v:
        return {k: from_value(x) for k, x in v["mapValue"].get("fields", {}).items()}
    return None


def put_doc(path, fields, mask=None):
    doc = STATE["docs"].get(path)
    t = rfc3339()
    if doc is None:
        doc = STATE["docs"][path] = {"fields": {}, "createTime": t}
    if mask is None:
        doc["fields"] = dict(fields)
    else:
        for key in mask:
            if key in fields:
                doc["fields"][key] = fields[key]
            else:
                doc["fields"].pop(key, None)
    doc["updateTime"] = t
    return doc


def profile(uid):
    return {k: from_value(v) for k, v in STATE["docs"].get(f"users/{uid}", {}).get("fields", {}).items()}


def set_profile(uid, **values):
    put_doc(f"users/{uid}", {k: to_value(v) for k, v in values.items()}, mask=list(values))


# ---------- users, sessions, mail ----------

def norm_email(email):
    return (email or "").strip().lower()


def find_user(email=None, uid=None):
    if uid:
        return STATE["users"].get(uid)
    return STATE["users"].get(STATE["emails"].get(norm_email(email), ""))


def send_mail(to, kind, subject, text, **extra):
    mail = {"to": to, "kind": kind, "subject": subject, "text": text, "at": rfc3339(), **extra}
    STATE["outbox"].append(mail)
    del STATE["outbox"][:-200]
    log(f"MAIL to {to} [{kind}] {subject}: {text}")


def mask_email(email):
    local, _, domain = (email or "").partition("@")
    if not domain:
        return ""
    return f"{local[:2]}***@{domain}"


def issue_session(user, device_id, device_name, platform):
    uid = user["uid"]
    for sid, s in list(STATE["sessions"].items()):
        if s["uid"] != uid:
            continue
        if s["device_id"] == device_id:
            STATE["refresh"].pop(s.get("refresh_hash", ""), None)
            del STATE["sessions"][sid]
        elif not s.get("revoked"):
            s["revoked"] = True
            log(f"session {sid[:8]} of {user['email']} on '{s['device_name']}' revoked (signed in on another device)")
    sid = secrets.token_hex(16)
    refresh = secrets.token_urlsafe(40)
    STATE["sessions"][sid] = {"uid": uid, "device_id": device_id, "device_name": device_name,
                              "platform": platform, "created": now(), "last_seen": now(),
                              "refresh_hash": sha(refresh)}
    STATE["refresh"][sha(refresh)] = sid
    user["active_sid"] = sid
    set_profile(uid, active_session={"session_id": sid, "device_id": device_id, "device_label": device_name,
                                     "platform": platform})
    return {**access_reply(user, sid), "refresh_token": refresh}


def access_reply(user, sid):
    t = int(now())
    token = make_jwt({"iss": "bellalio-stand-in", "sub": user["uid"], "user_id": user["uid"],
                      "email": user["email"], "sid": sid, "iat": t, "exp": t + ACCESS_TTL})
    return {"access_token": token, "token_type": "bearer", "expires_in": ACCESS_TTL,
            "user_id": user["uid"], "email": user["email"]}


def active_other_session(user, device_id):
    s = STATE["sessions"].get(user.get("active_sid") or "")
    if not s or s.get("revoked") or s["device_id"] == device_id:
        return None
    if now() - s.get("last_seen", 0) > SESSION_IDLE_TTL:
        return None
    return s


def me_reply(user):
    p = profile(user["uid"])
    tools = p.get("allowed_tools")
    return {"user_id": user["uid"], "email": user["email"], "full_name": p.get("full_name", ""),
            "mobile": p.get("mobile", ""), "user_role": p.get("user_role", ""),
            "approved": p.get("approved") is True, "status": p.get("status", ""),
            "allowed_tools": tools if isinstance(tools, list) else [],
            "subscription_active": p.get("subscription_active") is True,
            "subscription_plan": p.get("subscription_plan") or None,
            "active_session": p.get("active_session")}


def public_user(user):
    return {**me_reply(user), "email_verified": user.get("verified", False), "created_at": user.get("created")}


# ---------- web API: auth ----------

def field_errors(*pairs):
    errs = [{"loc": ["body", f], "msg": m, "type": "value_error"} for f, m in pairs]
    return ApiError(422, {"detail": errs})


def require_str(body, name):
    v = body.get(name)
    return v.strip() if isinstance(v, str) else ""


def version_gate(headers):
    cfg = STATE["app_version"]
    code = headers.get("X-BellaLio-App-Version-Code")
    if cfg["min_version_code"] and code and code.isdigit() and int(code) < cfg["min_version_code"]:
        raise ApiError(426, {"detail": {"update_required": True, **update_info()}})


def update_info():
    cfg = STATE["app_version"]
    return {"message": cfg["message"] or "A new version of BellaLio is required. Please update to continue.",
            "download_url": cfg["download_url"], "min_version_code": cfg["min_version_code"],
            "min_version_name": cfg["min_version_name"]}


def r_signup(req):
    b = req.json()
    email, password = norm_email(b.get("email")), b.get("password") if isinstance(b.get("password"), str) else ""
    errs = []
    if "@" not in email or "." not in email.split("@")[-1]:
        errs.append(("email", "Please enter a valid email address"))
    if not 8 <= len(password) <= 72:
        errs.append(("password", "Password must be between 8 and 72 characters"))
    if errs:
        raise field_errors(*errs)
    if b.get("privacy_policy_accepted") is not True or b.get("terms_accepted") is not True:
        raise detail(400, "legal_consent_required")
    if email in STATE["emails"]:
        raise detail(409, "email_already_registered")
    uid = secrets.token_hex(14)
    STATE["users"][uid] = {"uid": uid, "email": email, "password": hash_password(password),
                           "verified": False, "created": rfc3339()}
    STATE["emails"][email] = uid
    fields = {"email": email, "full_name": require_str(b, "full_name"), "mobile": require_str(b, "mobile"),
              "user_role": require_str(b, "user_role"), "signup_source": require_str(b, "signup_source"),
              "privacy_policy_accepted": True, "terms_accepted": True,
              "legal_content_version": str(b.get("legal_content_version") or "")}
    put_doc(f"users/{uid}", {**{k: to_value(v) for k, v in fields.items()}, **PENDING_DEFAULTS,
                             "createdAt": {"timestampValue": rfc3339()}})
    token = secrets.token_urlsafe(24)
    STATE["email_tokens"][sha(token)] = {"uid": uid, "kind": "verify", "exp": now() + 7 * 24 * 3600}
    link = f"{req.base_url()}/v1/auth/verify-email?token={token}"
    send_mail(email, "verify_email", "Verify your BellaLio account", f"Open this link to verify: {link}", link=link)
    return 201, {"user_id": uid, "email": email, "email_verification_required": True,
                 "message": "Account created. Check your email to verify, then sign in."}


def r_login(req):
    b = req.json()
    email, password = norm_email(b.get("email")), b.get("password")
    device_id, device_name = require_str(b, "device_id"), require_str(b, "device_name")
    if not device_id:
        raise field_errors(("device_id", "Device id is required"))
    user = find_user(email)
    if not user or not isinstance(password, str) or not check_password(password, user["password"]):
        raise detail(401, "invalid_credentials")
    if not user.get("verified"):
        raise detail(403, "email_not_verified")
    other = active_other_session(user, device_id)
    if other:
        otp_token, code = secrets.token_urlsafe(24), f"{secrets.randbelow(10**6):06d}"
        STATE["otps"][sha(otp_token)] = {"uid": user["uid"], "code": code, "device_id": device_id,
                                         "device_name": device_name, "exp": now() + OTP_TTL, "attempts": 0}
        log(f"DEVICE OTP for {user['email']}: {code} (device '{device_name}')")
        send_mail(user["email"], "device_otp", "Your BellaLio login code",
                  f"Your code is {code}. It expires in {OTP_TTL // 60} minutes.", code=code)
        return 200, {"otp_required": True, "otp_token": otp_token, "email": user["email"],
                     "expires_in": OTP_TTL, "other_device_name": other["device_name"]}
    return 200, issue_session(user, device_id, device_name, req.headers.get("X-BellaLio-App-Platform") or "")


def r_verify_otp(req):
    b = req.json()
    key = sha(require_str(b, "otp_token"))
    otp = STATE["otps"].get(key)
    if not otp or otp["exp"] <= now():
        STATE["otps"].pop(key, None)
        raise detail(400, "otp_expired")
    if otp["attempts"] >= OTP_MAX_ATTEMPTS:
        raise detail(429, "otp_locked")
    if require_str(b, "device_id") != otp["device_id"]:
        raise detail(400, "device_mismatch")
    if not hmac.compare_digest(require_str(b, "otp_code"), otp["code"]):
        otp["attempts"] += 1
        raise detail(429 if otp["attempts"] >= OTP_MAX_ATTEMPTS else 400,
                     "otp_locked" if otp["attempts"] >= OTP_MAX_ATTEMPTS else "invalid_otp")
    del STATE["otps"][key]
    user = STATE["users"][otp["uid"]]
    name = require_str(b, "device_name") or otp["device_name"]
    return 200, issue_session(user, otp["device_id"], name, req.headers.get("X-BellaLio-App-Platform") or "")


def r_refresh(req):
    b = req.json()
    sid = STATE["refresh"].get(sha(require_str(b, "refresh_token")))
    session = STATE["sessions"].get(sid or "")
    if not session:
        raise detail(401, "invalid_session")
    if session.get("revoked"):
        raise detail(401, "session_revoked_other_device")
    device_id = require_str(b, "device_id")
    if device_id and device_id != session["device_id"]:
        raise detail(401, "invalid_session")
    session["last_seen"] = now()
    return 200, {**access_reply(STATE["users"][session["uid"]], sid), "refresh_token": require_str(b, "refresh_token")}


def r_forgot(req):
    email = norm_email(req.json().get("email"))
    if "@" not in email:
        raise field_errors(("email", "Please enter a valid email address"))
    user = find_user(email)
    if user:  # unknown addresses get the same reply, so accounts cannot be probed
        token = secrets.token_urlsafe(24)
        STATE["email_tokens"][sha(token)] = {"uid": user["uid"], "kind": "reset", "exp": now() + 3600}
        link = f"{req.base_url()}/v1/auth/reset-password?token={token}"
        send_mail(email, "password_reset", "Reset your BellaLio password", f"Open this link: {link}", link=link)
    return 200, {"ok": True, "message": "If an account exists for this email, a reset link was sent."}


def take_email_token(token, kind, consume=True):
    rec = STATE["email_tokens"].get(sha(token or ""))
    if not rec or rec["kind"] != kind or rec["exp"] <= now():
        return None
    if consume:
        del STATE["email_tokens"][sha(token)]
    return STATE["users"].get(rec["uid"])


def r_verify_email(req):
    user = take_email_token(req.query1("token"), "verify")
    if not user:
        return 400, page("Link not valid", "This verification link is invalid, used or expired.")
    user["verified"] = True
    log(f"email verified: {user['email']}")
    return 200, page("Email verified", f"{html.escape(user['email'])} is verified. You can sign in now.")


def r_reset_page(req):
    token = req.query1("token")
    if not take_email_token(token, "reset", consume=False):
        return 400, page("Link not valid", "This reset link is invalid, used or expired.")
    form = (f'<form method="post"><input type="hidden" name="token" value="{html.escape(token)}">'
            '<input type="password" name="new_password" placeholder="New password">'
            '<button type="submit">Set password</button></form>')
    return 200, page("Set a new password", form, raw=True)


def r_reset_submit(req):
    b = req.json_or_form()
    password = b.get("new_password") if isinstance(b.get("new_password"), str) else ""
    if not 8 <= len(password) <= 72:
        return 400, page("Password not changed", "Password must be between 8 and 72 characters.")
    user = take_email_token(b.get("token"), "reset")
    if not user:
        return 400, page("Link not valid", "This reset link is invalid, used or expired.")
    user["password"] = hash_password(password)
    log(f"password reset: {user['email']}")
    return 200, page("Password changed", "Your password was changed. You can sign in now.")


def page(title, body, raw=False):
    return ("text/html", f"<!doctype html><title>{html.escape(title)}</title><h1>{html.escape(title)}</h1>"
            f"<p>{body if raw else html.escape(body)}</p>")


def r_register_device(req):
    user, session = req.auth()
    b = req.json()
    if require_str(b, "device_id") and require_str(b, "device_id") != session["device_id"]:
        raise detail(400, "device_mismatch")
    session["device_name"] = require_str(b, "device_name") or session["device_name"]
    session["registered"] = rfc3339()
    set_profile(user["uid"], active_session={"session_id": user["active_sid"], "device_id": session["device_id"],
                                             "device_label": session["device_name"],
                                             "platform": session["platform"]})
    return 200, {"ok": True, "session_id": user["active_sid"], "device_id": session["device_id"]}


def r_me(req):
    user, _ = req.auth()
    return 200, me_reply(user)


def r_app_version(req):
    cfg = STATE["app_version"]
    code = req.query1("version_code")
    required = bool(cfg["min_version_code"]) and code.isdigit() and int(code) < cfg["min_version_code"]
    return 200, {"update_required": required, "platform": req.query1("platform"), **update_info()}


# ---------- web API: CodeHub, certificates, images ----------

def r_codehub(req):
    user, _ = req.auth()
    page_name = req.query1("redirect_page")
    if page_name not in ("internship", "courses"):
        raise field_errors(("redirect_page", "redirect_page must be internship or courses"))
    me = me_reply(user)
    tool = "codehub_projects" if page_name == "internship" else "codehub_learning"
    tools = me["allowed_tools"]
    if not me["approved"] or (tools and "*" not in tools and tool not in tools):
        raise detail(403, "not_allowed")
    if not me["mobile"]:
        raise detail(403, "phone_required")
    plans = ("premium",) if page_name == "internship" else ("standard", "premium")
    if not me["subscription_active"] or (me["subscription_plan"] or "").lower() not in plans:
        raise detail(403, "subscription_required")
    token = secrets.token_urlsafe(24)
    STATE["handoffs"][sha(token)] = {"uid": user["uid"], "page": page_name, "exp": now() + 300}
    return 200, {"url": f"{req.base_url()}/codehub/handoff/{token}", "expires_in": 300}


def r_codehub_open(req, token):
    rec = STATE["handoffs"].pop(sha(token), None)
    if not rec or rec["exp"] <= now():
        return 410, page("Link expired", "This CodeHub link was already used or has expired.")
    email = STATE["users"][rec["uid"]]["email"]
    return 200, page("CodeHub (stand-in)", f"Signed in as {email}. Page: {rec['page']}.")


def r_certificate_email(req):
    token = req.bearer() or req.headers.get("X-Firebase-Id-Token", "")
    try:
        user, _ = authenticate(token)
    except ApiError:
        return 401, {"success": False, "error": "auth_required"}
    b = req.json()
    cert_id = require_str(b, "certificate_id")
    cert = STATE["docs"].get(f"course_certificates/{cert_id}") if cert_id else None
    if not cert or from_value(cert["fields"].get("userId", {})) != user["uid"]:
        return 404, {"success": False, "error": "not_found"}
    if "@" not in user["email"]:
        return 400, {"success": False, "error": "invalid_email"}
    c = {k: from_value(v) for k, v in cert["fields"].items()}
    send_mail(user["email"], "certificate", f"Your certificate: {c.get('courseTitle', '')}",
              f"{c.get('studentName', '')} completed {c.get('courseTitle', '')} ({c.get('totalTopics', 0)} topics). "
              f"Certificate id {cert_id}.", certificate_id=cert_id)
    return 200, {"success": True, "email": user["email"]}


def r_image_search(req):
    words = set(re.findall(r"\w+", req.query1("query").lower()))
    num = int(req.query1("num")) if req.query1("num").isdigit() else 6
    scored = []
    for img in STATE["images"]:
        hay = set(re.findall(r"\w+", f"{img.get('title', '')} {' '.join(img.get('tags', []))}".lower()))
        score = len(words & hay)
        if score:
            scored.append((score, img))
    scored.sort(key=lambda p: -p[0])
    return 200, {"images": [{"url": i["url"], "title": i.get("title", "")} for _, i in scored[:num]]}


# ---------- dashboard lock (web API and callable) ----------

def lock_result(status, **fields):
    return status, {"success": status < 400, **fields}


def lock_status(user, _b):
    lk = STATE["locks"].get(user["uid"], {})
    return lock_result(200, enabled=bool(lk.get("pin")), masked_email=mask_email(lk.get("email", "")))


def lock_send_code(user, b):
    lk = STATE["locks"].setdefault(user["uid"], {})
    email = norm_email(b.get("email")) if isinstance(b.get("email"), str) else ""
    if email:
        if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email):
            return lock_result(400, error="invalid_email")
    elif lk.get("pin"):
        email = lk["email"]
    else:
        return lock_result(400, error="not_enabled")
    code = f"{secrets.randbelow(10**6):06d}"
    lk["pending"] = {"email": email, "code": code, "exp": now() + LOCK_CODE_TTL}
    send_mail(email, "dashboard_lock_code", "Student dashboard verification code",
              f"Code for {user['email']}'s dashboard: {code}", code=code, account=user["email"])
    return lock_result(200, masked_email=mask_email(email))


def lock_verify_code(user, b):
    pending = STATE["locks"].get(user["uid"], {}).get("pending")
    if not pending or pending["exp"] <= now():
        return lock_result(400, error="code_expired")
    if not hmac.compare_digest(str(b.get("code") or "").strip(), pending["code"]):
        return lock_result(400, error="invalid_code")
    token = secrets.token_urlsafe(24)
    pending.update(code="", recovery=sha(token), exp=now() + LOCK_CODE_TTL)
    return lock_result(200, recovery_token=token)


def lock_set_pin(user, b):
    lk = STATE["locks"].get(user["uid"], {})
    pending = lk.get("pending")
    token = str(b.get("recovery_token") or "")
    if not pending or pending["exp"] <= now() or not hmac.compare_digest(sha(token), pending.get("recovery", "")):
        return lock_result(400, error="invalid_recovery_token")
    pin = str(b.get("pin") or "")
    if not re.fullmatch(r"\d{6}", pin):
        return lock_result(400, error="invalid_pin")
    lk.update(pin=hash_password(pin), email=pending["email"])
    del lk["pending"]
    return lock_result(200, enabled=True, masked_email=mask_email(lk["email"]))


def lock_unlock(user, b):
    lk = STATE["locks"].get(user["uid"], {})
    pin = str(b.get("pin") or "")
    if not lk.get("pin"):
        return lock_result(400, error="not_enabled")
    if not re.fullmatch(r"\d{6}", pin):
        return lock_result(400, error="invalid_pin")
    if not check_password(pin, lk["pin"]):
        return lock_result(400, error="wrong_pin")
    return lock_result(200)


LOCK_ACTIONS = {"status": lock_status, "send-code": lock_send_code, "unlock": lock_unlock,
                "verify-code": lock_verify_code, "set-pin": lock_set_pin}
CALLABLES = {"dashboardLockStatus": lock_status, "dashboardLockSendCode": lock_send_code,
             "dashboardLockUnlock": lock_unlock, "dashboardLockVerifyCode": lock_verify_code,
             "dashboardLockSetPin": lock_set_pin}


def r_lock(req, action):
    try:
        user, _ = req.auth()
    except ApiError:
        return lock_result(401, error="auth_required")
    try:
        body = req.json() if req.method == "POST" else {}
    except ApiError:
        return lock_result(400, error="invalid_request")
    return LOCK_ACTIONS[action](user, body)


def r_callable(req, name):
    fn = CALLABLES.get(name)
    if not fn:
        return 404, {"error": {"status": "NOT_FOUND", "message": f"Function {name} not found"}}
    try:
        user, _ = req.auth()
    except ApiError:
        return 401, {"error": {"status": "UNAUTHENTICATED", "message": "auth_required"}}
    data = req.json().get("data")
    _, result = fn(user, data if isinstance(data, dict) else {})
    return 200, {"result": result}


# ---------- Firestore REST ----------

def fs_error(code, status, message):
    return ApiError(code, {"error": {"code": code, "message": message, "status": status}})


def fs_doc(project, path, doc):
    return {"name": f"projects/{project}/databases/(default)/documents/{path}", "fields": doc["fields"],
            "createTime": doc["createTime"], "updateTime": doc["updateTime"]}


def fs_allowed(uid, path, write_fields=None):
    """Rules: users/{uid}/** belongs to its owner; course_certificates/{id} are readable by any signed-in
    user and created only with the writer's own userId. Approval, tool and subscription fields are the
    operator's: a client may only write them unchanged, or set a missing one to its pending default."""
    parts = path.split("/")
    if parts[0] == "users":
        if len(parts) < 2 or parts[1] != uid:
            return False
        if write_fields is not None and len(parts) == 2:
            current = STATE["docs"].get(path, {}).get("fields", {})
            for name in PROTECTED_PROFILE_FIELDS & set(write_fields):
                new = from_value(write_fields[name]) if write_fields[name] else None
                if name in current and from_value(current[name]) == new or name not in current and new is None:
                    continue
                if name not in current and name in PENDING_DEFAULTS and new == from_value(PENDING_DEFAULTS[name]):
                    continue
                return False
        return True
    if parts[0] == "course_certificates":
        return write_fields is None or from_value(write_fields.get("userId", {})) == uid
    return False


def r_firestore(req, project, path):
    try:
        user, _ = req.auth()
    except ApiError as e:
        raise fs_error(401, "UNAUTHENTICATED", f"Request had invalid authentication credentials: {e.body}")
    path = path.strip("/")
    segs = [s for s in path.split("/") if s]
    is_doc = len(segs) % 2 == 0 and segs
    if req.method == "GET":
        if not fs_allowed(user["uid"], path):
            raise fs_error(403, "PERMISSION_DENIED", "Missing or insufficient permissions.")
        if is_doc:
            doc = STATE["docs"].get(path)
            if not doc:
                raise fs_error(404, "NOT_FOUND", f"Document \"projects/{project}/databases/(default)/documents/{path}\" not found.")
            return 200, fs_doc(project, path, doc)
        prefix = path + "/"
        docs = [fs_doc(project, p, d) for p, d in sorted(STATE["docs"].items())
                if p.startswith(prefix) and "/" not in p[len(prefix):]]
        return 200, {"documents": docs} if docs else {}
    fields = req.json().get("fields") or {}
    if not isinstance(fields, dict):
        raise fs_error(400, "INVALID_ARGUMENT", "fields must be a map")
    if req.method == "POST":
        if is_doc:
            raise fs_error(400, "INVALID_ARGUMENT", "POST needs a collection path")
        path = f"{path}/{req.query1('documentId') or secrets.token_hex(10)}"
        if not fs_allowed(user["uid"], path, fields):
            raise fs_error(403, "PERMISSION_DENIED", "Missing or insufficient permissions.")
        if path in STATE["docs"]:
            raise fs_error(409, "ALREADY_EXISTS", f"Document already exists: projects/{project}/databases/(default)/documents/{path}")
        return 200, fs_doc(project, path, put_doc(path, fields))
    if req.method == "PATCH":
        if not is_doc:
            raise fs_error(400, "INVALID_ARGUMENT", "PATCH needs a document path")
        mask = req.query.get("updateMask.fieldPaths")
        # Without a mask the document is replaced, so every field it holds now counts as written.
        current = STATE["docs"].get(path, {}).get("fields", {})
        written = {k: fields.get(k) for k in (mask or set(fields) | set(current))}
        if not fs_allowed(user["uid"], path, written):
            raise fs_error(403, "PERMISSION_DENIED", "Missing or insufficient permissions.")
        return 200, fs_doc(project, path, put_doc(path, fields, mask))
    raise fs_error(405, "INVALID_ARGUMENT", f"Method {req.method} not supported")


# ---------- operator (tests and the operator only) ----------

def op_user(b):
    user = find_user(b.get("email"), b.get("user_id"))
    if not user:
        raise ApiError(404, {"ok": False, "error": "user_not_found"})
    return user


def r_op_users(req):
    return 200, {"ok": True, "users": [public_user(u) for u in STATE["users"].values()]}


def r_op_access(req):
    b = req.json()
    user = op_user(b)
    values = {}
    if "approved" in b:
        values["approved"] = bool(b["approved"])
        values["status"] = "approved" if b["approved"] else "pending"
    if "allowed_tools" in b:
        if not isinstance(b["allowed_tools"], list):
            raise ApiError(400, {"ok": False, "error": "allowed_tools must be a list"})
        values["allowed_tools"] = [str(t) for t in b["allowed_tools"]]
    if isinstance(b.get("status"), str):
        values["status"] = b["status"]
    set_profile(user["uid"], **values)
    log(f"operator: access of {user['email']} set to {values}")
    return 200, {"ok": True, "user": public_user(user)}


def r_op_subscription(req):
    b = req.json()
    user = op_user(b)
    active = b.get("active") is True
    set_profile(user["uid"], subscription_active=active)
    if "plan" in b:  # a blank or null plan removes the field
        plan = b["plan"].strip().lower() if isinstance(b["plan"], str) else ""
        put_doc(f"users/{user['uid']}", {"subscription_plan": to_value(plan)} if plan else {},
                mask=["subscription_plan"])
    log(f"operator: subscription of {user['email']} set to {me_reply(user)['subscription_active']}, "
        f"plan {me_reply(user)['subscription_plan']}")
    return 200, {"ok": True, "user": public_user(user)}


def r_op_device_otp(req):
    user = op_user({"email": req.query1("email"), "user_id": req.query1("user_id")})
    live = [o for o in STATE["otps"].values() if o["uid"] == user["uid"] and o["exp"] > now()]
    if not live:
        raise ApiError(404, {"ok": False, "error": "no_pending_code"})
    o = max(live, key=lambda x: x["exp"])
    return 200, {"ok": True, "email": user["email"], "code": o["code"], "device_id": o["device_id"],
                 "expires_at": rfc3339(o["exp"])}


def r_op_outbox(req):
    to, kind = norm_email(req.query1("email")), req.query1("kind")
    mails = [m for m in STATE["outbox"] if (not to or m["to"] == to) and (not kind or m["kind"] == kind)]
    return 200, {"ok": True, "mails": mails}


def r_op_app_version(req):
    b = req.json()
    cfg = STATE["app_version"]
    for key, kind in (("min_version_code", int), ("min_version_name", str), ("download_url", str), ("message", str)):
        if key in b:
            cfg[key] = kind(b[key] or (0 if kind is int else ""))
    return 200, {"ok": True, "app_version": cfg}


def r_op_images(req):
    items = req.json().get("images")
    if not isinstance(items, list) or not all(isinstance(i, dict) and str(i.get("url", "")).startswith("http")
                                              for i in items):
        raise ApiError(400, {"ok": False, "error": "images must be a list of {url, title, tags}"})
    STATE["images"].extend(items)
    return 200, {"ok": True, "count": len(STATE["images"])}


def r_op_reset(req):
    secret = STATE["secret"]
    STATE.clear()
    STATE.update(fresh_state(), secret=secret)
    log("operator: state reset")
    return 200, {"ok": True}


# ---------- AI tool routes (ai_tools.py) ----------

AI_PATHS = {"/" + p.strip("/") for p in getattr(ai_tools, "AI_PATHS", ())} if ai_tools else set()


def r_ai(req):
    """Runs under the state lock: resolves the caller; the tool call itself runs after the lock."""
    user = None
    token = req.bearer() or req.headers.get("X-Firebase-Id-Token", "")
    if token:
        u, _ = authenticate(token)
        user = {**me_reply(u), "uid": u["uid"]}
    try:
        body = req.json_or_form() if req.method == "POST" else {k: v[0] for k, v in req.query.items()}
    except ApiError:
        body = req.raw.decode("utf-8", "replace")
    return AI_CALL, (req.path_only, body, user)


AI_CALL = "ai_call"


# ---------- HTTP plumbing ----------

WEB_ROUTES = [
    ("POST", r"/v1/auth/signup", r_signup), ("POST", r"/v1/auth/login", r_login),
    ("POST", r"/v1/auth/refresh", r_refresh), ("POST", r"/v1/auth/forgot-password", r_forgot),
    ("POST", r"/v1/auth/verify-device-otp", r_verify_otp), ("POST", r"/v1/auth/register-device", r_register_device),
    ("GET", r"/v1/auth/verify-email", r_verify_email), ("GET", r"/v1/auth/reset-password", r_reset_page),
    ("POST", r"/v1/auth/reset-password", r_reset_submit),
    ("GET", r"/v1/users/me", r_me), ("GET", r"/v1/app/version", r_app_version),
    ("GET", r"/v1/integrations/codehub/handoff", r_codehub), ("GET", r"/codehub/handoff/([\w-]+)", r_codehub_open),
    ("GET|POST", r"/v1/dashboard-lock/(status|send-code|unlock|verify-code|set-pin)", r_lock),
    ("POST", r"/certificate-email\.php", r_certificate_email), ("GET", r"/image-search\.php", r_image_search),
]
OTHER_ROUTES = [
    ("GET|POST|PATCH", r"/v1/projects/([^/]+)/databases/\(default\)/documents/(.+)", r_firestore),
    ("POST", r"/functions/([\w-]+)", r_callable), ("POST", r"/[^/]+/us-central1/([\w-]+)", r_callable),
    ("GET", r"/_operator/users", r_op_users), ("POST", r"/_operator/access", r_op_access),
    ("POST", r"/_operator/subscription", r_op_subscription), ("GET", r"/_operator/device-otp", r_op_device_otp),
    ("GET", r"/_operator/outbox", r_op_outbox), ("POST", r"/_operator/app-version", r_op_app_version),
    ("POST", r"/_operator/images", r_op_images), ("POST", r"/_operator/reset", r_op_reset),
]
APP_KEY_FREE = {r_verify_email, r_reset_page, r_reset_submit, r_codehub_open}
VERSION_GATED = {r_signup, r_login, r_refresh, r_forgot, r_verify_otp}


class Handler(BaseHTTPRequestHandler):
    server_version = "BellaLioStandIn/1.0"
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        log(fmt % args)

    def do_GET(self):
        self.dispatch()

    def do_POST(self):
        self.dispatch()

    def do_PATCH(self):
        self.dispatch()

    # request helpers used by the route functions
    def json(self):
        if not self.raw.strip():
            return {}
        try:
            body = json.loads(self.raw)
        except ValueError:
            raise detail(400, "invalid_json")
        if not isinstance(body, dict):
            raise detail(400, "invalid_json")
        return body

    def json_or_form(self):
        if "application/x-www-form-urlencoded" in (self.headers.get("Content-Type") or ""):
            return {k: v[0] for k, v in parse_qs(self.raw.decode()).items()}
        return self.json()

    def query1(self, name):
        return (self.query.get(name) or [""])[0].strip()

    def bearer(self):
        h = self.headers.get("Authorization") or ""
        return h[7:].strip() if h.lower().startswith("bearer ") else ""

    def auth(self):
        return authenticate(self.bearer())

    def base_url(self):
        return f"http://{self.headers.get('Host') or f'127.0.0.1:{self.server.server_port}'}"

    def read_chunked(self):
        """HttpClient sends JsonContent bodies chunked (no Content-Length)."""
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                    pass
                return body
            body += self.rfile.read(size)
            self.rfile.readline()

    def dispatch(self):
        parts = urlsplit(self.path)
        self.path_only = unquote(parts.path)
        self.query = parse_qs(parts.query)
        length = int(self.headers.get("Content-Length") or 0)
        self.raw = self.rfile.read(length) if length else b""
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            self.raw = self.read_chunked()
        self.method = self.command
        status, body = 404, {"detail": "not_found"}
        try:
            with LOCK:
                status, body = self.route()
                save_state()
            if status == AI_CALL:
                status, body = ai_tools.handle_ai_request(*body)
        except ApiError as e:
            status, body = e.status, e.body
        except Exception as e:  # noqa: BLE001
            log(f"ERROR {self.command} {self.path_only}: {e!r}")
            status, body = 500, {"detail": "internal_error"}
        self.reply(status, body)

    def route(self):
        p = self.path_only
        known_path = False
        for table, web in ((WEB_ROUTES, True), (OTHER_ROUTES, False)):
            for methods, pattern, fn in table:
                m = re.fullmatch(pattern, p)
                known_path = known_path or bool(m)
                if not m or self.command not in methods.split("|"):
                    continue
                if web and fn not in APP_KEY_FREE and APP_KEY and \
                        not hmac.compare_digest((self.headers.get("X-BellaLio-App-Key") or "").strip(), APP_KEY):
                    raise detail(401, "invalid_app_key")
                if fn in VERSION_GATED:
                    version_gate(self.headers)
                return fn(self, *m.groups())
        if p in AI_PATHS:
            if APP_KEY and not hmac.compare_digest((self.headers.get("X-BellaLio-App-Key") or "").strip(), APP_KEY):
                raise detail(401, "invalid_app_key")
            return r_ai(self)
        return (405, {"detail": "method_not_allowed"}) if known_path else (404, {"detail": "not_found"})

    def reply(self, status, body):
        if isinstance(body, tuple):
            ctype, text = body
            data = text.encode()
        elif isinstance(body, (bytes, str)):
            ctype, data = "text/plain; charset=utf-8", body.encode() if isinstance(body, str) else body
        else:
            ctype, data = "application/json", json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    global STATE_PATH, APP_KEY
    ap = argparse.ArgumentParser(description="Stand-in for the app's web API, Firestore and callable functions.")
    ap.add_argument("--port", type=int, default=int(os.environ.get("BELLALIO_STUB_PORT", "5180")))
    ap.add_argument("--state", default=os.environ.get("BELLALIO_STUB_STATE", ""),
                    help="JSON file to keep users, tokens and documents in (default: memory only)")
    ap.add_argument("--app-key", default=os.environ.get("BELLALIO_STUB_APP_KEY", ""),
                    help="when set, web API requests must send this X-BellaLio-App-Key")
    args = ap.parse_args()
    STATE_PATH, APP_KEY = args.state or None, args.app_key.strip()
    load_state()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    log(f"stand-in API listening on http://127.0.0.1:{args.port}/ (state: {STATE_PATH or 'memory'}, "
        f"app key {'required' if APP_KEY else 'not required'}, ai_tools {'loaded' if ai_tools else 'missing'})")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
