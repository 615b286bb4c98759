#!/usr/bin/env python3
"""Stand-in for a mining rig: reports its GPUs to the controller over UDP in the rigs' Wire
format every 2 s, takes commands from the controller on the same UDP socket (stop_batch,
start_batch; a stop makes it report stopped and send the log 停止挖矿 over TCP), and asks the
controller for the clock at start and every 60 s (Linux clock request with a random nonce).

  python3 stubs/rig.py --id ID --name NAME --gpus N [--controller HOST] [--port 9169] [--local-port P]

Stdlib only. Values come from the rig's own state (running flag, per-GPU speed/power/temperature).
"""
import argparse
import json
import random
import secrets
import signal
import socket
import time
import zlib

MASK = bytes(((i + 1) * (i + 2)) & 0xFF for i in range(7))  # applied to compressed bytes 2..8
REPORT_EVERY, CLOCK_EVERY = 2.0, 60.0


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
        self.sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        self.sock.bind(("0.0.0.0", args.local_port))
        self.ip = self.local_ip()
        self.handlers = {"stop_batch": self.on_stop, "start_batch": self.on_start, "clock": self.on_clock,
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
        msg.update({"gpu": gpus if self.running else [], "os": False, "ip": self.ip})
        self.send(msg)
        say("report running=%d gpus=%d power=%dW%s" % (
            self.running, len(gpus), msg["power"], " speed=%.2fMH/s" % msg["speed"] if self.running else ""))

    def ask_clock(self):
        self.nonce = secrets.token_hex(16)
        self.send({"cmd": "clock", "os": True, "pcid": self.id, "clock_nonce": self.nonce})
        say("clock request nonce=%s" % self.nonce)

    def log(self, msg, kind=2):
        """A rig log goes to the controller over TCP: one Wire packet, then close."""
        try:
            with socket.create_connection(self.controller, timeout=5) as conn:
                conn.sendall(encode({"cmd": "log", "pcid1": self.id, "worker": self.name, "msg": msg, "kind": kind}))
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


def on_sigterm(signum, frame):
    raise KeyboardInterrupt  # leave the loop the same way as Ctrl+C


def main():
    p = argparse.ArgumentParser(description="Stand-in for a mining rig")
    p.add_argument("--id", required=True)
    p.add_argument("--name", required=True)
    p.add_argument("--gpus", type=int, required=True)
    p.add_argument("--controller", default="127.0.0.1")
    p.add_argument("--port", type=int, default=9169)
    p.add_argument("--local-port", type=int, default=0)
    args = p.parse_args()
    signal.signal(signal.SIGTERM, on_sigterm)
    rig = Rig(args)
    try:
        rig.run()
    except KeyboardInterrupt:
        say("rig %s stopping" % rig.id)
    finally:
        rig.sock.close()


if __name__ == "__main__":
    main()
