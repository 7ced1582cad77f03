#!/usr/bin/env python3
"""Stand-in for the Beauty update server that the launcher asks at SoftConfig.ApiUrl.

Usage: update_server.py PORT FOLDER UI_VERSION
Listens on 127.0.0.1:PORT and serves FOLDER as the client's files:
  /Software/LoginBg    {"url": address of bg.png, a blank background image beside this script}
  /Software/UIVersion  {"Version": UI_VERSION}
  /Software/Index      {"folderMain": {"files": [{"name", "md5", "url"}], "folders": [{"path", "files", "folders"}]}},
                       read from FOLDER on each request
  /files/<path>        the bytes of FOLDER/<path>
Each request is logged to stderr.
"""
import hashlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

port, root, ui_version = int(sys.argv[1]), sys.argv[2], int(sys.argv[3])
base = "http://127.0.0.1:%d" % port
here = os.path.dirname(os.path.abspath(__file__))


def read(path):
    with open(path, "rb") as f:
        return f.read()


def index(folder, rel):
    files, folders = [], []
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        if os.path.isdir(path):
            folders.append(dict(path=name, **index(path, rel + name + "/")))
        else:
            files.append({"name": name, "md5": hashlib.md5(read(path)).hexdigest(),
                          "url": base + "/files/" + quote(rel + name)})
    return {"files": files, "folders": folders}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        if path == "/Software/LoginBg":
            self.send(json.dumps({"url": base + "/bg.png"}).encode())
        elif path == "/Software/UIVersion":
            self.send(json.dumps({"Version": ui_version}).encode())
        elif path == "/Software/Index":
            self.send(json.dumps({"folderMain": index(root, "")}).encode())
        elif path == "/bg.png":
            self.send(read(os.path.join(here, "bg.png")))
        elif path.startswith("/files/") and os.path.isfile(os.path.join(root, path[7:])):
            self.send(read(os.path.join(root, path[7:])))
        else:
            self.send_error(404)

    def send(self, body):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
