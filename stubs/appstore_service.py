#!/usr/bin/env python3
"""Stand-in for the service-appstore container's program (not the real service).

Packed into the service-appstore image tar by prepare.sh and started by the docker stand-in's
`docker run`. Answers JSON-RPC 2.0 over HTTP on $PORT (50051): `app_health_check` gives
result.data.version (the image's "version" label) and result.data.shutting_down; `app_shutdown`
(sent by the PELDETEC-App stand-in when it closes) starts a graceful shutdown, as does SIGTERM:
the service then reports shutting_down for a few seconds and exits.
"""
import json
import os
import signal
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = json.load(open("config.json"))["config"]["Labels"]["version"]
state = {"shutting_down": False}


def shut_down():
    state["shutting_down"] = True
    threading.Thread(target=lambda: (time.sleep(3), os._exit(0)), daemon=True).start()


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        method = request.get("method")
        if method == "app_health_check":
            body = {"result": {"data": {"version": VERSION, "shutting_down": state["shutting_down"],
                                        "database": os.path.join(os.environ.get("DATA_DIR", ""), "appstore.db")}}}
        elif method == "app_shutdown":
            shut_down()
            body = {"result": {"data": {"shutting_down": True}}}
        else:
            body = {"error": {"code": -32601, "message": f"Method not found: {method}"}}
        data = json.dumps(dict(body, jsonrpc="2.0", id=request.get("id"))).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


signal.signal(signal.SIGTERM, lambda *_: shut_down())
print(f"service-appstore {VERSION} listening on {os.environ.get('PORT', '50051')}", flush=True)
ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("PORT", "50051"))), Handler).serve_forever()
