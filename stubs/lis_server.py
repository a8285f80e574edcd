#!/usr/bin/env python3
"""Stand-in for the laboratory server "lis_adapter" (an outside part that cannot be had here).

Serves the REST API the client polls (GET /api/research/pending/, GET /api/notifications/next)
and an MLLP listener that takes HL7 ORU results and answers with an HL7 ACK.
Orders, equipment ids and notifications come from a JSON data file:
    {"equipmentIds": [...], "orders": [...], "notifications": [...]}

Usage: python3 stubs/lis_server.py stubs/lis_data.json [--http-port 2233] [--mllp-port 5067]
"""
import argparse
import base64
import json
import socketserver
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = {}
REPORTED = set()  # uritIds (as strings) of orders that got a result
LOCK = threading.Lock()


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def pending_orders():
    with LOCK:
        return [o for o in DATA["orders"] if str(o.get("uritId")) not in REPORTED]


class ApiHandler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, code, obj, what):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        log(f"HTTP {self.command} {self.path} equipment={self.equipment!r} -> {code} {what}")

    def auth(self):
        """Returns the equipment id of a valid Basic auth header, else None (and sets self.equipment)."""
        self.equipment = None
        header = self.headers.get("Authorization", "")
        if not header.startswith("Basic "):
            return None
        try:
            user, _, password = base64.b64decode(header[6:]).decode("utf-8").partition(":")
        except Exception:
            return None
        self.equipment = user
        if user == password and user in DATA["equipmentIds"]:
            return user
        return None

    def do_GET(self):
        url = urlparse(self.path)
        if self.auth() is None:
            if self.equipment is None:
                msg = "authorization required"
            elif self.equipment not in DATA["equipmentIds"]:
                msg = f"unknown equipment id {self.equipment}"
            else:
                msg = "password must equal the equipment id"
            self.answer(401, {"message": msg}, msg)
            return
        if url.path == "/api/research/pending/":
            orders = pending_orders()
            self.answer(200, {"result": orders}, f"{len(orders)} pending order(s): "
                        + ", ".join(str(o.get("uritId")) for o in orders))
        elif url.path == "/api/notifications/next":
            query = parse_qs(url.query)
            try:
                after = int(query.get("after", ["0"])[0] or 0)
            except ValueError:
                after = 0
            later = sorted((n for n in DATA["notifications"] if n["id"] > after), key=lambda n: n["id"])
            if later:
                n = later[0]
                result = {k: n.get(k) for k in ("id", "title", "message", "createdAt")}
                self.answer(200, {"result": result}, f"notification {n['id']} (version={query.get('version', [''])[0]})")
            else:
                self.answer(200, {"result": None}, f"no notification after {after}")
        else:
            self.answer(404, {"message": f"not found: {url.path}"}, "not found")


def handle_hl7(text):
    """Checks and records one HL7 message; returns (equipment id, control id, reason or None)."""
    segments = [s for s in text.split("\r") if s]
    if not segments or not segments[0].startswith("MSH|"):
        return "", "", "first segment is not MSH"
    msh = segments[0].split("|")
    equipment = msh[2] if len(msh) > 2 else ""
    control_id = msh[9] if len(msh) > 9 else ""
    msg_type = msh[8] if len(msh) > 8 else ""
    if not msg_type.startswith("ORU"):
        return equipment, control_id, f"not an ORU message (MSH-9 {msg_type!r})"
    if equipment not in DATA["equipmentIds"]:
        return equipment, control_id, f"unknown equipment id {equipment}"
    log(f"MLLP ORU from equipment={equipment} control id={control_id}")
    uritid = ""
    for seg in segments[1:]:
        f = seg.split("|")
        get = lambda i: f[i] if len(f) > i else ""
        if f[0] == "PID":
            log(f"  PID-3 order uuid: {get(3)}")
        elif f[0] == "OBR":
            uritid = get(2)
            log(f"  OBR-2 order UritId: {uritid}  OBR-3 specimen: {get(3)}")
        elif f[0] == "OBX":
            log(f"  OBX {get(3)}={get(5)} ({get(11)})")
    with LOCK:
        if uritid and any(str(o.get("uritId")) == uritid for o in DATA["orders"]) and uritid not in REPORTED:
            REPORTED.add(uritid)
            log(f"  order {uritid} reported: taken off the pending list")
    return equipment, control_id, None


class MllpHandler(socketserver.BaseRequestHandler):
    def handle(self):
        buf = b""
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            buf += data
            while b"\x1c\r" in buf:
                frame, buf = buf.split(b"\x1c\r", 1)
                text = frame[frame.find(b"\x0b") + 1:].decode("utf-8", errors="replace")
                equipment, control_id, reason = handle_hl7(text)
                ts = time.strftime("%Y%m%d%H%M%S")
                ack = f"MSH|^~\\&|LIS||{equipment}||{ts}||ACK|{uuid.uuid4().hex[:20]}|P|2.5\r"
                ack += f"MSA|AA|{control_id}\r" if reason is None else f"MSA|AE|{control_id}|{reason}\r"
                self.request.sendall(b"\x0b" + ack.encode("utf-8") + b"\x1c\r")
                log(f"MLLP ACK -> " + ("AA" if reason is None else f"AE {reason}") + f" (control id {control_id})")


class MllpServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    ap = argparse.ArgumentParser(description="LIS server stand-in")
    ap.add_argument("data_file")
    ap.add_argument("--http-port", type=int, default=2233)
    ap.add_argument("--mllp-port", type=int, default=5067)
    args = ap.parse_args()
    with open(args.data_file, encoding="utf-8") as f:
        DATA.update(json.load(f))
    mllp = MllpServer(("127.0.0.1", args.mllp_port), MllpHandler)
    threading.Thread(target=mllp.serve_forever, daemon=True).start()
    http = ThreadingHTTPServer(("127.0.0.1", args.http_port), ApiHandler)
    log(f"LIS stand-in: HTTP on 127.0.0.1:{args.http_port}, MLLP on 127.0.0.1:{args.mllp_port}, "
        f"equipment ids {DATA['equipmentIds']}, {len(DATA['orders'])} order(s), "
        f"{len(DATA['notifications'])} notification(s)")
    try:
        http.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
