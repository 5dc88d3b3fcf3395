"""Stand-in for the maker's update and licence server (update-server.example), which cannot be
reached here. A small HTTP server, reached as a proxy (http_proxy=http://127.0.0.1:<PORT>), that
serves the files of a folder under /UPDATE/ (Update.exe) and refuses every licence request. Given a
certificate for update-server.example and its key, it answers https addresses too (CONNECT).

    python3 server.py FOLDER [PORT [CERT KEY]]     (PORT 0 or none: any free port)

It prints "PORT <n>" once it listens.
"""
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        # An https address through the proxy: the tunnel is answered here, in TLS with the
        # certificate named on the command line, and its requests are served as the plain ones.
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        Handler(TLS.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        # Through a proxy the request line holds the whole address.
        path = unquote(urlsplit(self.path).path)
        if path.startswith("/LICENSE"):
            self.send_error(403, "No licence is given")
            return
        name = os.path.basename(path)
        file = os.path.join(FOLDER, name)
        if not path.startswith("/UPDATE/") or not name or not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("update-server: " + (fmt % args) + "\n")


if __name__ == "__main__":
    FOLDER = sys.argv[1]
    TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    if len(sys.argv) > 3:
        TLS.load_cert_chain(sys.argv[3], sys.argv[4])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    print("PORT", server.server_address[1], flush=True)
    server.serve_forever()
