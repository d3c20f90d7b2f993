"""Stand-in for the club's Supabase project (GoTrue sign-in under /auth/v1, database functions
under /rest/v1/rpc), for running and testing the uploader on one machine.  Not Supabase: only
the calls src/Api.cs and TrayApp make.  Users and clubs come from supabase.json beside this file;
magic-link mails are printed to stdout.  Start: python3 stubs/supabase.py [PORT]  (54321)"""
import base64, hashlib, hmac, json, os, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "supabase.json"), encoding="utf-8"))
USERS = {u["id"]: u for u in DATA["users"]}
EXPIRES_IN = 3600
lock = threading.Lock()
links = {}     # magic-link token -> (user id, code challenge)
codes = {}     # auth code -> (user id, code challenge)
refresh = {}   # refresh token -> user id
logs = {}      # club id -> set of SHA-256 of the contents it holds


class Fail(Exception):
    def __init__(self, status, body):
        self.status, self.body = status, body


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


# Access tokens are signed like Supabase's JWTs, so they outlive a restart of this server.
def sign(payload):
    return b64(hmac.new(DATA["jwt_secret"].encode(), payload.encode(), hashlib.sha256).digest())


def grant(user_id):
    payload = b64(json.dumps({"sub": user_id, "exp": int(time.time()) + EXPIRES_IN}).encode())
    a, r = payload + "." + sign(payload), secrets.token_urlsafe(32)
    refresh[r] = user_id
    return {"access_token": a, "token_type": "bearer", "expires_in": EXPIRES_IN, "refresh_token": r,
            "user": {"id": user_id, "email": USERS[user_id]["email"]}}


def invalid_grant(why):
    return Fail(400, {"error": "invalid_grant", "error_description": why})


def with_code(url, code):
    return url + ("&" if "?" in url else "?") + urlencode({"code": code})


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, as the hosted project answers

    def do_GET(self):
        self.handle_call(self.get)

    def do_POST(self):
        self.handle_call(self.post)

    def handle_call(self, fn):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        try:
            with lock:
                status, body, location = fn(url.path, query)
        except Fail as f:
            status, body, location = f.status, f.body, None
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    # Browser pages: the magic link and the Google consent page.
    def get(self, path, q):
        if path == "/auth/v1/verify":
            link = links.pop(q.get("token"), None)
            if link is None or "redirect_to" not in q:
                raise Fail(400, {"msg": "Email link is invalid or has expired"})
            code = secrets.token_urlsafe(24)
            codes[code] = link
            return 303, {}, with_code(q["redirect_to"], code)
        if path == "/auth/v1/authorize":
            if q.get("provider") != "google" or "redirect_to" not in q or "code_challenge" not in q:
                raise Fail(400, {"msg": "Unsupported provider or missing redirect_to / code_challenge"})
            user = next(u for u in DATA["users"] if u.get("google"))
            code = secrets.token_urlsafe(24)
            codes[code] = (user["id"], q["code_challenge"])
            return 303, {}, with_code(q["redirect_to"], code)
        raise Fail(404, {"message": "Not found"})

    # Calls of the program: apikey header, JSON body.
    def post(self, path, q):
        if not self.headers.get("apikey"):
            raise Fail(401, {"message": "No API key found in request"})
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            raise Fail(400, {"message": "Body is not JSON"})
        if path == "/auth/v1/otp":
            return self.otp(body, q)
        if path == "/auth/v1/token":
            return self.token(body, q.get("grant_type"))
        if path.startswith("/rest/v1/rpc/"):
            return self.rpc(path[len("/rest/v1/rpc/"):], body)
        raise Fail(404, {"message": "Not found"})

    def otp(self, body, q):
        email = (body.get("email") or "").strip().lower()
        if not email:
            raise Fail(400, {"msg": "An email address is required"})
        user = next((u for u in DATA["users"] if u["email"] == email), None)
        if user is None:
            raise Fail(422, {"msg": "Signups not allowed for otp"})
        token = secrets.token_urlsafe(24)
        links[token] = (user["id"], body.get("code_challenge"))
        host, port = self.server.server_address[:2]
        link = "http://%s:%d/auth/v1/verify?%s" % (host, port, urlencode(
            {"token": token, "type": "magiclink", "redirect_to": q.get("redirect_to", "")}))
        print("mail to %s: %s" % (email, link), flush=True)
        return 200, {}, None

    def token(self, body, grant_type):
        if grant_type == "pkce":
            user_id, challenge = codes.pop(body.get("auth_code"), (None, None))
            if user_id is None:
                raise invalid_grant("Auth code not found or already used")
            if b64(hashlib.sha256((body.get("code_verifier") or "").encode()).digest()) != challenge:
                raise invalid_grant("Code challenge does not match the code verifier")
            return 200, grant(user_id), None
        if grant_type == "refresh_token":
            user_id = refresh.pop(body.get("refresh_token"), None)
            if user_id is None:
                raise invalid_grant("Invalid Refresh Token")
            return 200, grant(user_id), None
        raise Fail(400, {"error": "unsupported_grant_type", "error_description": "Unsupported grant type"})

    def rpc(self, fn, body):
        payload, _, sig = self.headers.get("Authorization", "")[len("Bearer "):].partition(".")
        claims = json.loads(base64.urlsafe_b64decode(payload + "==")) if hmac.compare_digest(sig, sign(payload)) else {}
        if claims.get("exp", 0) < time.time():
            raise Fail(401, {"message": "JWT expired or missing"})
        user_id = claims["sub"]
        mine = [c for c in DATA["clubs"] if user_id in c["members"]]
        if fn == "my_clubs":
            return 200, [{"id": c["id"], "name": c["name"]} for c in mine], None
        if fn == "upload_log":
            club = body.get("club_id")
            if club not in [c["id"] for c in mine]:
                raise Fail(403, {"message": "Not a member of this club"})
            content = body.get("content") or ""
            digest = hashlib.sha256(content.encode()).hexdigest()
            held = logs.setdefault(club, set())
            answer = "duplicate" if digest in held else "added"
            held.add(digest)
            print("upload %s %s %d chars: %s" % (club, body.get("file_name"), len(content), answer), flush=True)
            return 200, answer, None
        raise Fail(404, {"message": "Could not find the function public.%s" % fn})

    def log_message(self, fmt, *args):
        sys.stderr.write("%s\n" % (fmt % args))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 54321
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("Supabase stand-in on http://127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
