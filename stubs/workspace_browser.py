#!/usr/bin/env python3
"""Stand-in for the workspace browser and its messaging host.

Serves the messaging host's pipe (on this platform the Unix socket CoreFxPipe_<pipe name> in the
temp folder), sends one GetNGSCookie request for the store URL on its command line, prints every
message it gets, and exits when the pipe closes (or has been idle for the seconds in
EVRIVAN_BROWSER_IDLE, 3 by default).
"""
import json
import os
import socket
import struct
import sys
import tempfile

PIPE_NAME = "Galretia-NMH-77D05AFD-4E48-4B77-A681-861374026AC9"
GET_NGS_COOKIE = 4


def send(conn, message):
    data = json.dumps(message).encode("utf-8")
    conn.sendall(struct.pack("<i", len(data)) + data)
    print("browser sent:", json.dumps(message), flush=True)


def receive(conn, count):
    data = b""
    while len(data) < count:
        chunk = conn.recv(count - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def main():
    path = os.path.join(tempfile.gettempdir(), "CoreFxPipe_" + PIPE_NAME)
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    server.listen(1)
    print("browser: waiting on", path, flush=True)
    try:
        conn, _ = server.accept()
        print("browser: connected", flush=True)
        if len(sys.argv) > 1:
            send(conn, {"messageId": GET_NGS_COOKIE, "storeURL": sys.argv[1]})
        conn.settimeout(float(os.environ.get("EVRIVAN_BROWSER_IDLE", "3")))
        while True:
            try:
                header = receive(conn, 4)
                body = header and receive(conn, struct.unpack("<i", header)[0])
            except socket.timeout:
                break
            if body is None:
                break
            print("browser received:", body.decode("utf-8"), flush=True)
        conn.close()
        print("browser: pipe closed", flush=True)
    finally:
        server.close()
        os.unlink(path)


if __name__ == "__main__":
    main()
