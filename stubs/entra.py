#!/usr/bin/env python3
"""Stand-in for Microsoft Entra ID sign-in (a plain stand-in) and Microsoft Graph (a small working
replacement), behind an HTTPS proxy on 127.0.0.1:3128.

Programs run with HTTPS_PROXY pointing here. CONNECT to login.microsoftonline.com or graph.microsoft.com
is answered here, with the certificate that stubs/run makes from its own CA; every other name is refused.
Sign-in: instance discovery, OpenID configuration, signing keys and the client-credentials token
endpoint, for the app registrations of directory.json. Graph: the groups a directory object belongs to,
a group a page, with @odata.nextLink to the next page as Graph gives it for long lists.

  entra.py serve            runs the proxy
  entra.py token AUDIENCE   prints a token of the server's app registration for AUDIENCE
"""
import base64, http.server, json, os, socketserver, ssl, sys, time, urllib.parse, uuid
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.join(HERE, ".state")
DIRECTORY = json.load(open(os.path.join(HERE, "directory.json")))
TENANT = DIRECTORY["tenantId"]
ISSUER = f"https://sts.windows.net/{TENANT}/"
LOGIN, GRAPH = "login.microsoftonline.com", "graph.microsoft.com"


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def unb64(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def signing_key():
    path = os.path.join(STATE, "signing.pem")
    if not os.path.exists(path):
        key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        with open(path, "wb") as f:
            f.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
    return serialization.load_pem_private_key(open(path, "rb").read(), None)


KEY = signing_key()
KID = b64(KEY.public_key().public_bytes(serialization.Encoding.DER, serialization.PublicFormat.SubjectPublicKeyInfo)[-16:])


def sign(claims):
    head = b64(json.dumps({"alg": "RS256", "typ": "JWT", "kid": KID}).encode()) + "." + b64(json.dumps(claims).encode())
    return head + "." + b64(KEY.sign(head.encode(), padding.PKCS1v15(), hashes.SHA256()))


def issue(client_id, audience):
    now = int(time.time())
    oid = DIRECTORY["clients"][client_id]["objectId"]
    return sign({"iss": ISSUER, "aud": audience, "tid": TENANT, "oid": oid, "sub": oid, "appid": client_id,
                 "iat": now, "nbf": now - 60, "exp": now + 3600, "ver": "1.0"})


def verified(token, audience):
    """The claims of a token this stand-in signed for audience, else None."""
    try:
        head, body, signature = token.split(".")
        KEY.public_key().verify(unb64(signature), f"{head}.{body}".encode(), padding.PKCS1v15(), hashes.SHA256())
        claims = json.loads(unb64(body))
        return claims if claims["aud"] == audience and claims["exp"] > time.time() else None
    except Exception:
        return None


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        host = self.path.split(":")[0]
        if host not in (LOGIN, GRAPH):
            self.send_error(403, f"{host} is not served by the stand-in")
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(STATE, "tls.pem"), os.path.join(STATE, "tls.key"))
        Handler(context.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        if self.headers["Host"].split(":")[0] == GRAPH:
            return self.graph(parts, urllib.parse.parse_qs(url.query))
        base = f"https://{LOGIN}/{TENANT}"
        if url.path == "/common/discovery/instance":
            self.reply(200, {"tenant_discovery_endpoint": f"{base}/v2.0/.well-known/openid-configuration", "api-version": "1.1",
                             "metadata": [{"preferred_network": LOGIN, "preferred_cache": "login.windows.net", "aliases": [LOGIN, "login.windows.net"]}]})
        elif url.path.endswith("/.well-known/openid-configuration"):
            self.reply(200, {"issuer": ISSUER, "token_endpoint": f"{base}/oauth2/v2.0/token", "authorization_endpoint": f"{base}/oauth2/v2.0/authorize",
                             "jwks_uri": f"{base}/discovery/v2.0/keys", "response_types_supported": ["code", "token"],
                             "subject_types_supported": ["pairwise"], "id_token_signing_alg_values_supported": ["RS256"]})
        elif parts[-1] == "keys":
            numbers = KEY.public_key().public_numbers()
            self.reply(200, {"keys": [{"kty": "RSA", "use": "sig", "kid": KID, "e": b64(numbers.e.to_bytes(3, "big")),
                                       "n": b64(numbers.n.to_bytes(256, "big"))}]})
        else:
            self.reply(404, {"error": "not_found", "error_description": f"{url.path} is not served by the stand-in"})

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        field = lambda name: form.get(name, [""])[0]
        if not self.path.split("?")[0].endswith("/oauth2/v2.0/token"):
            return self.reply(404, {"error": "not_found"})
        client = DIRECTORY["clients"].get(field("client_id"))
        if field("grant_type") != "client_credentials":
            return self.reply(400, {"error": "unsupported_grant_type", "error_description": "AADSTS70003: The app requested an unsupported grant type."})
        if client is None:
            return self.reply(400, {"error": "unauthorized_client", "error_description": f"AADSTS700016: Application with identifier '{field('client_id')}' was not found in the directory."})
        if client["secret"] != field("client_secret"):
            return self.reply(401, {"error": "invalid_client", "error_description": f"AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '{field('client_id')}'."})
        audience = field("scope").split(" ")[0].removesuffix("/.default")
        self.reply(200, {"token_type": "Bearer", "expires_in": 3599, "ext_expires_in": 3599, "access_token": issue(field("client_id"), audience)})

    def graph(self, parts, query):
        """GET /v1.0/users/{id}/memberOf/microsoft.graph.group, or graph.group for short"""
        auth = self.headers.get("Authorization", "")
        if not verified(auth.removeprefix("Bearer "), f"https://{GRAPH}"):
            return self.reply(401, {"error": {"code": "InvalidAuthenticationToken", "message": "Access token validation failure."}})
        if parts[:2] != ["v1.0", "users"] or parts[3:4] != ["memberOf"] or parts[4:] not in (["microsoft.graph.group"], ["graph.group"]):
            return self.reply(400, {"error": {"code": "BadRequest", "message": "Resource not found for the segment."}})
        objects = [c["objectId"] for c in DIRECTORY["clients"].values()]
        if parts[2] not in objects:
            return self.reply(404, {"error": {"code": "Request_ResourceNotFound", "message": f"Resource '{parts[2]}' does not exist or one of its queried reference-property objects are not present.",
                                              "innerError": {"request-id": str(uuid.uuid4())}}})
        groups = [{"@odata.type": "#microsoft.graph.group", "id": g["id"], "displayName": g["displayName"]}
                  for g in DIRECTORY["groups"] if parts[2] in g["members"]]
        start = int(query.get("$skiptoken", ["0"])[0])
        page = {"@odata.context": f"https://{GRAPH}/v1.0/$metadata#groups", "value": groups[start:start + 1]}
        if start + 1 < len(groups):
            page["@odata.nextLink"] = f"https://{GRAPH}/v1.0/users/{parts[2]}/memberOf/microsoft.graph.group?$skiptoken={start + 1}"
        self.reply(200, page)


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True


if __name__ == "__main__":
    if sys.argv[1:2] == ["token"]:
        server_app = next(i for i, c in DIRECTORY["clients"].items() if c["name"] == "datasync-server")
        print(issue(server_app, sys.argv[2]))
    else:
        Server(("127.0.0.1", 3128), Handler).serve_forever()
