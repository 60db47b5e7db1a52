#!/usr/bin/env python3
"""Stand-in for the bug-report endpoint that LGLite's BugUploader posts to. It serves HTTP on
127.0.0.1, takes the multipart form that BugUploader sends, and stores each report in a folder
of its own under the store folder: the uploaded file under its name, and the other fields in
fields.json. It answers JSON with the report's number, or status 400 with a JSON error when a part
is missing, or status 401 when --token is given and the report carries another access token, and
prints one line per report.

    python3 stubs/bug_endpoint.py --port 18790 --store /tmp/bug-reports [--token TOKEN]
"""
import argparse
import email.parser
import email.policy
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PARTS = ("file", "description", "category_id", "access_token", "session_id", "attachment_file_names")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        form = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            f"Content-Type: {self.headers.get('Content-Type', '')}\r\n\r\n".encode() + body)
        parts = {part.get_param("name", header="content-disposition"): part
                 for part in (form.iter_parts() if form.is_multipart() else [])}
        missing = [name for name in PARTS if name not in parts]
        if missing:
            return self.answer(400, {"error": "missing parts: " + ", ".join(missing)})
        token = self.server.token
        if token is not None and parts["access_token"].get_payload(decode=True).decode() != token:
            return self.answer(401, {"error": "invalid access token"})

        with self.server.lock:
            self.server.reports += 1
            number = self.server.reports
        folder = os.path.join(self.server.store, f"report_{number}")
        os.makedirs(folder)
        upload = parts.pop("file")
        file_name = os.path.basename(upload.get_filename() or "upload")
        data = upload.get_payload(decode=True)
        with open(os.path.join(folder, file_name), "wb") as stored:
            stored.write(data)
        fields = {name: part.get_payload(decode=True).decode() for name, part in parts.items()}
        with open(os.path.join(folder, "fields.json"), "w") as stored:
            json.dump(fields, stored, indent=2)
        print(f"report {number}: {file_name} ({len(data)} bytes), category {fields['category_id']}", flush=True)
        self.answer(200, {"success": True, "report_id": number})

    def answer(self, status, document):
        data = json.dumps(document).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--store", required=True)
    parser.add_argument("--token")
    options = parser.parse_args()

    os.makedirs(options.store, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    server.store, server.reports, server.lock, server.token = options.store, 0, threading.Lock(), options.token
    print(f"listening on http://127.0.0.1:{options.port}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
