#!/usr/bin/env python3
# Stand-in for the vendor's release server (vendor.example), for runs and tests on this machine.
# Serves the files of FOLDER at the paths the program asks for (404 for a missing file) and logs
# each request. It listens on 127.0.0.1:PORT as the HTTP proxy that Mono's HttpWebRequest uses
# under http_proxy: it accepts "CONNECT vendor.example:443", then speaks TLS with a certificate
# for vendor.example that it makes with openssl and adds to Mono's user store with cert-sync.
# It signs nothing: it serves the bytes it is given.
# Usage: python3 stubs/release_server.py FOLDER [PORT]   then   http_proxy=http://127.0.0.1:PORT
import functools, http.server, os, ssl, subprocess, sys

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
cert_dir = os.path.join(os.path.expanduser("~"), ".config", "dalsavik-release-server")
cert, key = os.path.join(cert_dir, "vendor.example.pem"), os.path.join(cert_dir, "vendor.example.key")
if not os.path.exists(cert):
    os.makedirs(cert_dir, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=vendor.example",
                    "-addext", "subjectAltName=DNS:vendor.example", "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--quiet", "--user", cert], check=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)

class Handler(http.server.SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        if self.path != "vendor.example:443":
            self.send_error(403)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        # From here on the same connection carries TLS, and the requests inside it are served.
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
