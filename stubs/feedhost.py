#!/usr/bin/env python3
"""Stand-in feed host: the vendor's feed host can't be reached here. Answers every GET on
127.0.0.1, proxy-form requests (GET http://host/path) included, with stubs/feed.xml, read
afresh on each request. Usage: feedhost.py [port] (default 8123)."""
import os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

FEED = os.path.join(os.path.dirname(os.path.abspath(__file__)), "feed.xml")


class FeedHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(FEED, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8123), FeedHandler).serve_forever()
