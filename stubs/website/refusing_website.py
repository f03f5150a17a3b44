#!/usr/bin/env python3
"""Stand-in for the product website: its sign-in (device code), licence, activity and billing service.

The real service cannot be had here, so this stand-in refuses every request it gets: 401 with a JSON
error for every path, 403 for the payment paths (unpaid). It grants nothing and keeps no state.
Start: python3 stubs/website/refusing_website.py <port>   (listens on 127.0.0.1 only)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        unpaid = self.path.startswith("/Production/PaymentTrans/")
        body = json.dumps({"success": False, "error": "payment_required" if unpaid else "unauthorized",
                           "message": "stand-in website: refused"}).encode()
        self.send_response(403 if unpaid else 401)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = refuse

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: refusing_website.py <port>")
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
