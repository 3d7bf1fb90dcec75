#!/usr/bin/env python3
"""Stand-in for the licence server that "Vincular" asks (OBROVIA_LICENSE_URL).
Binds 127.0.0.1 on the port given as its argument and refuses every code: 403, with a
Spanish body that names the code it was asked about."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse


class Refuse(BaseHTTPRequestHandler):
    def do_GET(self):
        code = parse_qs(urlparse(self.path).query).get("code", [""])[0]
        body = f"Código de cliente {code} no autorizado".encode("utf-8")
        self.send_response(403)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
