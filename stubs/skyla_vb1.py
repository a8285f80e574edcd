#!/usr/bin/env python3
"""Stand-in for the Skyla VB1 veterinary chemistry analyzer (a device that cannot be had here).

Connects as a TCP client to the gateway's analyzer port, ACKs ENQ and each ASTM frame (NAK on a bad
checksum), prints the orders it receives, and on a command sends an ASTM results session.

Usage: python3 stubs/skyla_vb1.py [--host 127.0.0.1] [--port 5068]
Commands on stdin (one per line; stdin may be a pipe):
    results <specimen> CODE=value CODE=value ...    e.g. results 1001 ALB=3.2 BUN=18 CREA=---
    quit
"""
import argparse
import os
import queue
import socket
import sys
import threading
import time

STX, ETX, EOT, ENQ, ACK, NAK, ETB = 0x02, 0x03, 0x04, 0x05, 0x06, 0x15, 0x17
NAMES = {ACK: "ACK", NAK: "NAK"}

sock = None
send_lock = threading.Lock()
answers = queue.Queue()        # ACK/NAK bytes from the client while a results session runs
sending = threading.Event()
orders = {}                    # specimen id -> (uuid, panel)


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def send(data):
    with send_lock:
        sock.sendall(data)


def checksum(body):
    """Two upper-case hex digits of the byte sum (frame number through ETX/ETB) mod 256."""
    return b"%02X" % (sum(body) % 256)


def end_session(texts):
    records = "".join(texts).split("\r")
    p_rec = []
    for rec in records:
        f = rec.split("|")
        if f[0] == "P":
            p_rec = f
        elif f[0] == "O":
            specimen = f[2].split("^")[0] if len(f) > 2 else ""
            panel = f[4][3:] if len(f) > 4 and f[4].startswith("^^^") else (f[4] if len(f) > 4 else "")
            uuid = p_rec[2] if len(p_rec) > 2 else ""
            animal = p_rec[5] if len(p_rec) > 5 else ""
            orders[specimen] = (uuid, panel)
            log(f"ORDER received: specimen={specimen} panel={panel!r} uuid={uuid} animal={animal!r}")


def reader():
    buf, texts = b"", []
    while True:
        data = sock.recv(4096)
        if not data:
            log("connection closed by the client program")
            os._exit(0)
        buf += data
        while buf:
            b = buf[0]
            if b == ENQ:
                buf, texts = buf[1:], []
                send(bytes([ACK]))
                log("<- ENQ  -> ACK")
            elif b in (ACK, NAK):
                buf = buf[1:]
                if sending.is_set():
                    answers.put(b)
            elif b == EOT:
                buf = buf[1:]
                log("<- EOT (session end)")
                end_session(texts)
                texts = []
            elif b == STX:
                end = next((i for i in range(2, len(buf)) if buf[i] in (ETX, ETB)), -1)
                if end < 0 or len(buf) < end + 5:
                    break  # frame not complete yet
                frame, buf = buf[:end + 5], buf[end + 5:]
                ok = frame[end + 1:end + 3] == checksum(frame[1:end + 1])
                send(bytes([ACK if ok else NAK]))
                if ok:
                    texts.append(frame[2:end].decode("utf-8", errors="replace"))
                log(f"<- frame {chr(frame[1])} ({len(frame)} bytes) -> " + ("ACK" if ok else "NAK (bad checksum)"))
            else:
                buf = buf[1:]


def wait_answer(what, timeout=5.0):
    try:
        a = answers.get(timeout=timeout)
    except queue.Empty:
        log(f"   {what}: no answer")
        return False
    log(f"   {what}: {NAMES[a]}")
    return a == ACK


def send_results(specimen, pairs):
    uuid, panel = orders.get(specimen, ("", ""))
    ts = time.strftime("%Y%m%d%H%M%S")
    records = [f"H|\\^&|||Skyla VB1^1.0|||||||P|LIS2-A2|{ts}", f"P|1|{uuid}", f"O|1|{specimen}||^^^{panel}|R"]
    for n, (code, value) in enumerate(pairs, 1):
        records.append(f"R|{n}|^^^{code}|{value}|||N||F||||{ts}")
    records.append("L|1|N")
    while not answers.empty():
        answers.get_nowait()
    sending.set()
    try:
        send(bytes([ENQ]))
        log("-> ENQ")
        if not wait_answer("ENQ"):
            log("results session given up")
            return
        for i, rec in enumerate(records, 1):
            body = str(i % 8).encode() + (rec + "\r").encode("utf-8") + bytes([ETX])
            send(bytes([STX]) + body + checksum(body) + b"\r\n")
            log(f"-> frame {i % 8}: {rec}")
            if not wait_answer(f"frame {i % 8}"):
                log("results session given up")
                break
        send(bytes([EOT]))
        log("-> EOT")
        wait_answer("EOT", timeout=2.0)
    finally:
        sending.clear()


def main():
    global sock
    ap = argparse.ArgumentParser(description="Skyla VB1 analyzer stand-in")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=5068)
    args = ap.parse_args()
    while sock is None:
        try:
            sock = socket.create_connection((args.host, args.port), source_address=("127.0.0.1", 0))
        except OSError as e:
            log(f"connect to {args.host}:{args.port} failed ({e}); retrying in 2 s")
            time.sleep(2)
    log(f"connected to {args.host}:{args.port}")
    t = threading.Thread(target=reader, daemon=True)
    t.start()
    log("commands: results <specimen> CODE=value ... | quit")
    for line in sys.stdin:
        words = line.split()
        if not words:
            continue
        if words[0] == "quit":
            break
        if words[0] == "results" and len(words) >= 2:
            send_results(words[1], [tuple(w.split("=", 1)) for w in words[2:] if "=" in w])
        else:
            log(f"unknown command: {line.strip()}")
    else:
        log("stdin closed; still connected (stop with Ctrl-C or kill)")
        t.join()
    sock.close()


if __name__ == "__main__":
    main()
