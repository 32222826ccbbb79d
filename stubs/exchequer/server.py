#!/usr/bin/env python3
"""Stand-in for the Exchequer, the licence service that Manor's ExchequerClient and LicensePlace talk to
(origin + /api/v1: /signin/start, /signin/verify, /link/start, /link/poll, /activate, /licence,
/deactivate). It always refuses: every known route answers 403 with the refusal body that
ExchequerClient reads ({error, message, devices, ticket, retryAt}); no code, key, token or licence is
ever granted. So it knows no token: GET /licence, a bearer's own licence, answers 401 (the token
refused). It listens on 127.0.0.1 at the port given, and says each request on standard error.

    python3 stubs/exchequer/server.py PORT
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTES = {("POST", "/api/v1/signin/start"), ("POST", "/api/v1/signin/verify"), ("POST", "/api/v1/link/start"),
          ("POST", "/api/v1/link/poll"), ("POST", "/api/v1/activate"), ("GET", "/api/v1/licence"),
          ("POST", "/api/v1/deactivate")}


class Refuse(BaseHTTPRequestHandler):
    def answer(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        route = self.path.split("?", 1)[0].rstrip("/")
        if (method, route) == ("GET", "/api/v1/licence"):
            status, body = 401, {"error": "unknown-token", "message": "This licence service granted no token, so it knows none."}
        elif (method, route) in ROUTES:
            status, body = 403, {"error": "refused",
                                 "message": "This licence service grants nothing: it refuses every sign-in, code, key and token.",
                                 "devices": [], "ticket": None, "retryAt": None}
        else:
            status, body = 404, {"error": "not-found", "message": f"No such route: {method} {route}."}
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")


if __name__ == "__main__":
    if len(sys.argv) != 2 or not sys.argv[1].isdigit():
        sys.exit("usage: server.py PORT")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse)
    print(f"Exchequer stand-in refusing on http://127.0.0.1:{server.server_port}", file=sys.stderr, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
