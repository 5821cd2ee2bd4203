#!/usr/bin/env python3
"""Stand-in for the download portal (portal.example), which can't be had here.

python3 stubs/portal.py PORT FOLDER listens on 127.0.0.1:PORT as the watcher's HTTP proxy and answers
GET http://portal.example/services/download.php?download_file=NAME with the bytes of FOLDER/NAME,
404 for any other path or a missing file. It prints each request."""
import http.server
import os
import sys
import urllib.parse

folder = sys.argv[2]


class Portal(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        name = urllib.parse.parse_qs(url.query).get("download_file", [""])[0]
        path = os.path.join(folder, name)
        if url.path != "/services/download.php" or name != os.path.basename(name) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as served:
            data = served.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Portal).serve_forever()
