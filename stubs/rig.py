#!/usr/bin/env python3
"""Stand-in for a mining rig: reports its GPUs to the controller over UDP in the rigs' Wire
format every 2 s, takes commands from the controller on the same UDP socket (stop_batch,
start_batch; a stop makes it report stopped and send the log 停止挖矿 over TCP), and asks the
controller for the clock at start and every 60 s (Linux clock request with a random nonce).
With --os-port it also stands in for the rig OS's local web (HTTP on that port, password
--os-password, default admin, sent as `Authorization: DALNEZO base64(password)`):
GET /api/status?logs=0 gives {"status": {"os": true, "pcid": ID, "gpus": [...]}}, POST /api/oc
applies an overclock command ({"all", "defaults", "cards": {pci: {...}}}) to the GPUs' state;
a wrong password gets 401. Its reports then say "os": true.
On {"cmd":"screen_start","port":P} it connects to the controller's TCP P and sends its screen every
second (4-byte big-endian length + PNG drawn from its state: green when mining, grey when stopped,
one bar per GPU by temperature, a red cursor); input lines {"cmd":"input","command":c,"x","y"} move
the cursor, command 12 (a click) toggles mining, 18/19 (press/release x) are printed. restart_miner
restarts mining and logs it as a repair row.

  python3 stubs/rig.py --id ID --name NAME --gpus N [--controller HOST] [--port 9169] [--local-port P]
                       [--os-port P [--os-password PW]]

Stdlib only. Values come from the rig's own state (running flag, per-GPU speed/power/temperature).
"""
import argparse
import base64
import json
import random
import secrets
import signal
import socket
import struct
import threading
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

MASK = bytes(((i + 1) * (i + 2)) & 0xFF for i in range(7))  # applied to compressed bytes 2..8
REPORT_EVERY, CLOCK_EVERY = 2.0, 60.0
OC_KEYS = ("core_offset", "memory_offset", "core_lock", "memory_lock", "power_w", "fan")  # 0: default / auto


def encode(obj):
    """Wire: compact JSON -> UTF-16LE -> zlib -> XOR bytes 2..8."""
    text = json.dumps(obj, ensure_ascii=False, separators=(",", ":"))
    data = bytearray(zlib.compress(text.encode("utf-16-le")))
    for i in range(7):
        data[2 + i] ^= MASK[i]
    return bytes(data)


def decode(packet):
    """Undo encode; raises on anything that is not a Wire packet (zlib checks the Adler-32)."""
    data = bytearray(packet)
    if len(data) < 9 or data[0] != 0x78 or data[1] != 0x9C:
        raise ValueError("not a Wire packet")
    for i in range(7):
        data[2 + i] ^= MASK[i]
    return json.loads(zlib.decompress(bytes(data)).decode("utf-16-le"))


def say(line):
    print(line, flush=True)


class Gpu:
    def __init__(self, index):
        self.index = index
        self.base_speed = random.uniform(28.0, 32.0)  # MH/s when mining
        self.base_power = random.uniform(110.0, 130.0)  # W when mining
        self.temp = random.uniform(35.0, 40.0)
        self.oc = dict.fromkeys(OC_KEYS, 0)  # set through the OS web's api/oc

    def sample(self, running):
        # temperature drifts toward ~60 °C when mining, ~35 °C when idle
        target = 60.0 if running else 35.0
        self.temp += (target - self.temp) * 0.3 + random.uniform(-0.5, 0.5)
        if running:
            speed = self.base_speed * random.uniform(0.98, 1.02)
            power = self.base_power * random.uniform(0.97, 1.03)
        else:
            speed, power = 0.0, random.uniform(18.0, 22.0)
        return {"i": self.index, "s": round(speed, 2), "t": round(self.temp), "p": round(power)}


class Rig:
    def __init__(self, args):
        self.id, self.name = args.id, args.name
        self.controller = (args.controller, args.port)
        self.gpus = [Gpu(k) for k in range(args.gpus)]
        self.running = 1
        self.nonce = None
        self.os_port = args.os_port
        self.sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        self.sock.bind(("0.0.0.0", args.local_port))
        self.ip = self.local_ip()
        self.cursor = (0, 0)
        self.handlers = {"stop_batch": self.on_stop, "start_batch": self.on_start, "clock": self.on_clock,
                         "screen_start": self.on_screen, "restart_miner": self.on_restart,
                         "upgrade_client": self.on_package, "install_driver": self.on_package}

    def local_ip(self):
        """The address this host uses toward the controller (no packet is sent)."""
        probe = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        try:
            probe.connect(self.controller)
            return probe.getsockname()[0]
        except OSError:
            return "127.0.0.1"
        finally:
            probe.close()

    def send(self, obj):
        self.sock.sendto(encode(obj), self.controller)

    def report(self):
        gpus = [g.sample(self.running) for g in self.gpus]
        msg = {"cmd": "broadcast", "pcid": self.id, "worker": self.name, "running": self.running,
               "gpu_count": len(self.gpus), "power": sum(g["p"] for g in gpus)}
        if self.running:
            msg["speed"] = round(sum(g["s"] for g in gpus), 2)
        msg.update({"gpu": gpus if self.running else [], "os": self.os_port is not None, "ip": self.ip})
        self.send(msg)
        say("report running=%d gpus=%d power=%dW%s" % (
            self.running, len(gpus), msg["power"], " speed=%.2fMH/s" % msg["speed"] if self.running else ""))

    def ask_clock(self):
        self.nonce = secrets.token_hex(16)
        self.send({"cmd": "clock", "os": True, "pcid": self.id, "clock_nonce": self.nonce})
        say("clock request nonce=%s" % self.nonce)

    def log(self, msg, kind=2, repair=False):
        """A rig log goes to the controller over TCP: one Wire packet, then close."""
        try:
            with socket.create_connection(self.controller, timeout=5) as conn:
                conn.sendall(encode({"cmd": "log", "pcid1": self.id, "worker": self.name, "msg": msg, "kind": kind, "repair": repair}))
            say("log sent over TCP: %s" % msg)
        except OSError as e:
            say("log not sent (%s): %s" % (e, msg))

    def on_stop(self, msg, source):
        self.running = 0
        say("stop_batch from %s:%d: mining stopped" % source)
        self.log("停止挖矿")

    def on_start(self, msg, source):
        self.running = 1
        say("start_batch from %s:%d: mining started" % source)
        self.log("开始挖矿")

    def on_restart(self, msg, source):
        self.running = 1
        say("restart_miner from %s:%d: miner restarted" % source)
        self.log("挖矿程序已重启（自动修复）", repair=True)

    def on_screen(self, msg, source):
        say("screen_start from %s:%d: streaming to TCP %d" % (*source, msg.get("port", 0)))
        threading.Thread(target=self.stream, args=((source[0], int(msg.get("port", 0))),), daemon=True).start()

    def frame(self, w=320, h=200):
        """The screen as a PNG: background by running state, a bar per GPU by temperature, the cursor."""
        px = bytearray((b"\x28\x78\x3c" if self.running else b"\x5a\x5a\x5a") * (w * h))
        def block(x0, y0, x1, y1, rgb):
            for y in range(max(0, y0), min(h, y1)):
                px[(y * w + max(0, x0)) * 3:(y * w + min(w, x1)) * 3] = rgb * (min(w, x1) - max(0, x0))
        for g in self.gpus:
            block(10 + g.index * 30, h - 10 - int(g.temp * 2), 30 + g.index * 30, h - 10, b"\xf0\xa0\x20")
        block(self.cursor[0], self.cursor[1], self.cursor[0] + 8, self.cursor[1] + 8, b"\xe0\x20\x20")
        raw = b"".join(b"\0" + bytes(px[y * w * 3:(y + 1) * w * 3]) for y in range(h))
        chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
        return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")

    def stream(self, address):
        try:
            with socket.create_connection(address, timeout=5) as conn:
                conn.settimeout(None)
                threading.Thread(target=self.inputs, args=(conn.makefile("r", encoding="utf-8"),), daemon=True).start()
                while True:
                    image = self.frame()
                    conn.sendall(struct.pack(">I", len(image)) + image)
                    time.sleep(1)
        except OSError as e:
            say("screen stream to %s:%d ended (%s)" % (*address, e))

    def inputs(self, lines):
        """In screen pixels: pointer input moves the cursor, 12 (click) toggles mining, 18/19 press/release key x."""
        try:
            for line in lines:
                msg = json.loads(line)
                c, x, y = msg.get("command"), msg.get("x", 0), msg.get("y", 0)
                say("input command=%s x=%s y=%s" % (c, x, y))
                if c not in (18, 19):
                    self.cursor = (x, y)
                if c == 12:
                    self.running = 0 if self.running else 1
                    say("click: mining %s" % ("started" if self.running else "stopped"))
        except (OSError, ValueError):
            pass

    def on_clock(self, msg, source):
        if self.nonce is None or msg.get("clock_nonce") != self.nonce:
            say("clock reply rejected: nonce %r does not match" % msg.get("clock_nonce"))
            return
        self.nonce = None
        utc_ms, offset = int(msg.get("utc_ms", 0)), int(msg.get("utc_offset_seconds", 0))
        say("clock reply: utc_ms=%d utc_offset_seconds=%d difference=%+d ms (controller - local)" % (
            utc_ms, offset, utc_ms - int(time.time() * 1000)))

    def on_package(self, msg, source):
        say("%s from %s:%d: ver=%s url=%s sha256=%s" % (
            msg.get("cmd"), source[0], source[1], msg.get("ver"), msg.get("url"), msg.get("sha256")))

    def receive(self, packet, source):
        try:
            msg = decode(packet)
        except Exception as e:
            say("bad packet from %s:%d (%s)" % (source[0], source[1], e))
            return
        cmd = msg.get("cmd") if isinstance(msg, dict) else None
        handler = self.handlers.get(cmd)
        if handler:
            handler(msg, source)
        else:
            say("command %r from %s:%d (not handled): %s" % (
                cmd, source[0], source[1], json.dumps(msg, ensure_ascii=False)))

    def run(self):
        say("rig %s (%s) with %d GPUs on UDP %s:%d -> controller %s:%d" % (
            self.id, self.name, len(self.gpus), *self.sock.getsockname(), *self.controller))
        next_report = next_clock = time.monotonic()
        while True:
            now = time.monotonic()
            if now >= next_clock:
                self.ask_clock()
                next_clock = now + CLOCK_EVERY
            if now >= next_report:
                self.report()
                next_report = now + REPORT_EVERY
            self.sock.settimeout(max(0.01, min(next_report, next_clock) - time.monotonic()))
            try:
                packet, source = self.sock.recvfrom(65535)
            except (socket.timeout, ConnectionResetError):  # reset: ICMP unreachable on Windows
                continue
            self.receive(packet, source)


def pci(gpu):
    return "0000:%02x:00.0" % (gpu.index + 1)


def os_gpu(gpu, running):
    """One GPU as the OS web reports it: readings follow its overclock state (actual and saved plan)."""
    oc = gpu.oc
    limit = oc["power_w"] or 220
    d = {"pci": pci(gpu), "name": "NVIDIA GeForce RTX 3070", "index": gpu.index, "temperature": round(gpu.temp),
         "fan_current": oc["fan"] or 60, "memory_mb": 8192, "power_min_w": 100, "power_max_w": 240,
         "core_current": (oc["core_lock"] or 1500 + oc["core_offset"]) if running else 210,
         "memory_current": (oc["memory_lock"] or 7000 + oc["memory_offset"]) if running else 405,
         "power_draw_w": min(limit, round(gpu.base_power)) if running else 20}
    for key in OC_KEYS:
        d[key] = d[key + "_saved"] = oc[key]
    return d


def apply_oc(rig, command):
    """The OS's overclock: per-card values (by PCI address) override the defaults; all=true takes every card."""
    cards = command.get("cards") or {}
    for gpu in rig.gpus:
        if command.get("all") or pci(gpu) in cards:
            values = dict(command.get("defaults") or {}, **cards.get(pci(gpu), {}))
            gpu.oc.update({k: int(v) for k, v in values.items() if k in OC_KEYS})
            say("oc GPU %d (%s): %s" % (gpu.index, pci(gpu), json.dumps(gpu.oc)))


def serve_os(rig, port, password):
    """The rig OS's local web in a thread: status and overclock behind the DALNEZO password header."""
    expected = "DALNEZO " + base64.b64encode(password.encode("utf-8")).decode("ascii")

    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, obj, kind="application/json"):
            body = obj.encode("utf-8") if isinstance(obj, str) else json.dumps(obj, ensure_ascii=False).encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", kind + "; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def allowed(self):
            if self.headers.get("Authorization") == expected:
                return True
            say("OS web %s %s: wrong password (401)" % (self.command, self.path))
            self.answer(401, {"error": "unauthorized"})
            return False

        def do_GET(self):
            path = urlparse(self.path).path
            if path == "/":
                self.answer(200, "<h1>%s OS</h1>" % rig.name, "text/html")
            elif path != "/api/status":
                self.answer(404, {"error": "not found"})
            elif self.allowed():
                self.answer(200, {"status": {"os": True, "pcid": rig.id, "gpus": [os_gpu(g, rig.running) for g in rig.gpus]}})

        def do_POST(self):
            if urlparse(self.path).path != "/api/oc":
                self.answer(404, {"error": "not found"})
            elif self.allowed():
                apply_oc(rig, json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}"))
                self.answer(200, {"ok": True})

        def log_message(self, *args):
            pass

    server = ThreadingHTTPServer(("0.0.0.0", port), Handler)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    say("OS web on TCP port %d" % port)


def on_signal(signum, frame):
    raise KeyboardInterrupt  # Ctrl+C and SIGTERM leave the loop the same way


def main():
    p = argparse.ArgumentParser(description="Stand-in for a mining rig")
    p.add_argument("--id", required=True)
    p.add_argument("--name", required=True)
    p.add_argument("--gpus", type=int, required=True)
    p.add_argument("--controller", default="127.0.0.1")
    p.add_argument("--port", type=int, default=9169)
    p.add_argument("--local-port", type=int, default=0)
    p.add_argument("--os-port", type=int)
    p.add_argument("--os-password", default="admin")
    args = p.parse_args()
    signal.signal(signal.SIGINT, on_signal)  # also when started in the background with SIGINT ignored
    signal.signal(signal.SIGTERM, on_signal)
    rig = Rig(args)
    if args.os_port is not None:
        serve_os(rig, args.os_port, args.os_password)
    try:
        rig.run()
    except KeyboardInterrupt:
        say("rig %s stopping" % rig.id)
    finally:
        rig.sock.close()


if __name__ == "__main__":
    main()
