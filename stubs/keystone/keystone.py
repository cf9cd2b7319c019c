#!/usr/bin/env python3
"""Stand-in for Keystone, the vendor's licence server that KeystoneWebApiRepository calls.

It listens on 127.0.0.1 (port from the first argument, default 8642) and refuses every request:
HTTP 403 with a JSON body {"status": ..., "message": ...} as KeystoneWebApiRepository reads it.
It never registers an installation and never grants a licence.

usage: python3 stubs/keystone/keystone.py [port]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({
    "status": "license_invalid",
    "message": "Refused: this licence server stand-in grants no licence.",
}).encode("utf-8")


class RefusingHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(REFUSAL)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = do_OPTIONS = refuse


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8642
    server = ThreadingHTTPServer(("127.0.0.1", port), RefusingHandler)
    print("keystone stand-in refusing every request on http://127.0.0.1:%d" % port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
