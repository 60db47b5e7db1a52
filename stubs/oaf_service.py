#!/usr/bin/env python3
"""Stand-in for the local desktop service that the log gatherer asks, over IPC, for the signed-in
user's auth token and for the bug description it was handed. It listens on the Unix-domain socket
that stubs/OafIpc.c connects to and answers each request line with one reply line that carries the
request's sequenceId, in the shape Daybreak's IPC/OafConnector.cs reads. It prints one line per
request it receives.

    python3 stubs/oaf_service.py [--token TOKEN] [--description TEXT] [--socket PATH] [--messageType TYPE]

Without --token the token request is answered with an error notification (not signed in), and
without --description the description request likewise (request failed). --messageType sets the
messageType of every reply (RESPONSE by default).
"""
import argparse
import json
import os
import socketserver
import time

# Error codes of Daybreak's IPC/Code.cs.
OAF_NOT_LOGGED_IN = 1971001
OAF_UNREGISTERED_REQUEST = 1971003
OAF_REQUEST_FAILED = 1971012


def reply(request, payload_type, payload, message_type):
    return {"messageType": message_type, "payloadType": payload_type, "timestamp": str(int(time.time() * 1000)),
            "sequenceId": request.get("sequenceId", ""), "payload": payload}


def answer(request, options):
    name = request.get("requestName")
    if name == "/auth/gettoken":
        value, code, title = options.token, OAF_NOT_LOGGED_IN, "No user is signed in"
    elif name == "/bug_reporter/get_bug_info":
        value, code, title = options.description, OAF_REQUEST_FAILED, "No bug description was given"
    elif name in ("/logging/logevent", "/post/marauder"):
        value = ""  # an acknowledgement
    else:
        value, code, title = None, OAF_UNREGISTERED_REQUEST, f"Unregistered request {name}"
    if value is not None:
        return reply(request, "PLAIN_STRING", {"value": value}, options.messageType)
    return reply(request, "NOTIFICATION", {"notificationType": "ERROR", "errorCode": str(code), "title": title,
                                           "description": title, "stackTrace": ""}, options.messageType)


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            request = json.loads(line)
            print(f"request {request.get('requestName')} sequenceId {request.get('sequenceId')}: "
                  f"{json.dumps(request.get('requestData'))}", flush=True)
            self.wfile.write((json.dumps(answer(request, self.server.options)) + "\n").encode())


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    parser.add_argument("--token")
    parser.add_argument("--description")
    parser.add_argument("--messageType", default="RESPONSE")
    parser.add_argument("--socket", default=os.environ.get("OAFIPC_SOCKET") or "/tmp/oafipc.sock")
    options = parser.parse_args()

    if os.path.exists(options.socket):
        os.remove(options.socket)
    server = socketserver.ThreadingUnixStreamServer(options.socket, Handler)
    server.daemon_threads = True
    server.options = options
    print(f"listening on {options.socket}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(options.socket)


if __name__ == "__main__":
    main()
