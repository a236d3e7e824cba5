#!/usr/bin/env python3
"""Stand-in for a sign-in service's OpenID discovery endpoint (Keycloak, Auth0, Azure AD are not
rebuilt). It is a plain stand-in for `nx identity doctor`: it serves, for any path prefix, a
discovery document whose issuer is the address it was called through, and an empty key set.

Start: python3 stubs/identity/oidc_discovery_standin.py --port 18081 &   (binds 127.0.0.1 only)
"""
import argparse
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SUFFIX = "/.well-known/openid-configuration"


class Handler(BaseHTTPRequestHandler):
    def _send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        host = self.headers.get("Host", "%s:%d" % self.server.server_address)
        if path.endswith(SUFFIX):
            issuer = "http://%s%s" % (host, path[: -len(SUFFIX)].rstrip("/"))
            self._send(200, {
                "issuer": issuer,
                "authorization_endpoint": issuer + "/authorize",
                "token_endpoint": issuer + "/token",
                "userinfo_endpoint": issuer + "/userinfo",
                "jwks_uri": issuer + "/jwks",
                "response_types_supported": ["code"],
                "subject_types_supported": ["public"],
                "id_token_signing_alg_values_supported": ["RS256"],
            })
        elif path.endswith("/jwks"):
            self._send(200, {"keys": []})
        else:
            self._send(404, {"error": "not_found", "path": path})

    def log_message(self, fmt, *args):
        sys.stderr.write("oidc-standin: %s\n" % (fmt % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18081)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
