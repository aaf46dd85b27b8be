#!/usr/bin/env python3
# Stands for the HTTP endpoint a file mover posts to: stores each POST body under ROOT/<url path>/NNNNNN.body.
import http.server, os, sys, threading

ROOT = sys.argv[3] if len(sys.argv) > 3 else "/srv/xstream-http"
_lock = threading.Lock()


class Receiver(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length)
        parts = [p for p in self.path.split("?")[0].split("/") if p not in ("", ".", "..")]
        folder = os.path.join(ROOT, *parts)
        with _lock:
            os.makedirs(folder, exist_ok=True)
            n = len([f for f in os.listdir(folder) if f.endswith(".body")]) + 1
            name = os.path.join(folder, "%06d.body" % n)
            with open(name, "wb") as f:
                f.write(body)
            with open(name[:-5] + ".type", "w") as f:
                f.write(self.headers.get("Content-Type") or "")
        reply = ("stored %s\n" % name).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))


if __name__ == "__main__":
    host = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8090
    os.makedirs(ROOT, exist_ok=True)
    http.server.ThreadingHTTPServer((host, port), Receiver).serve_forever()
