#!/usr/bin/env python3
"""Stand-in for the outside servers of the Downloader: the game and installer server (game JSON,
store JSON, installer JSON, the MSI), the statistics server and Loggly's HTTP input.

A GET or HEAD is answered with the file of that path in the data folder, or 404 when it has no
such file. Every other request is appended to the log as one JSON line (method, path, query,
body) and answered 200.

    python3 stubs/server.py [port=18080] [data folder=stubs/data] [log=stubs/requests.log]
"""
import json
import os
import sys
import threading
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 18080
DATA = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else os.path.join(HERE, "data")
LOG = sys.argv[3] if len(sys.argv) > 3 else os.path.join(HERE, "requests.log")
LOCK = threading.Lock()


class Handler(SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=DATA, **kwargs)

    def send_head(self):
        if not os.path.isfile(self.translate_path(self.path)):
            self.send_error(404)
            return None
        return super().send_head()

    def record(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        url = urlsplit(self.path)
        with LOCK, open(LOG, "a", encoding="utf-8") as log:
            log.write(json.dumps({"method": self.command, "path": url.path, "query": url.query, "body": body}) + "\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_POST = do_PUT = do_PATCH = do_DELETE = record


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
