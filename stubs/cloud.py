#!/usr/bin/env python3
"""Stand-in for the maker's cloud: the web portal, the relay and the cloud OS status.

  python3 stubs/cloud.py --data DIR [--port 8080] [--relay-port 9170]
  python3 stubs/cloud.py --queue DIR '{"type":"screen","device":"rig-a"}'   (or POST /api/portal/queue)

Portal (HTTP on 127.0.0.1:PORT; the controller's cloud_url = http://127.0.0.1:PORT/):
  POST /api/portal/sync  body {"account", "account_id", "hash", "fleet": [...], "maintenance": [...],
                         "replies": [...]}; answers {"requests": [...]}, the requests queued since.
  Kept in DIR: fleet.json, maintenance.json (as last sent), replies.json (every reply so far),
  screen-<device>.jpg (decoded from a snapshot reply's data URL); queued requests wait in queue.json.
  Requests: {"type":"screen","device"}, {"type":"snapshot","session"|"device"},
  {"type":"input","session"|"device","command":11..20,"x","y"}, {"type":"close","session"|"device"},
  {"type":"command","device","cmd":{"cmd":"stop_batch"}}; an "id" is given when missing.
Relay (UDP on 127.0.0.1:RELAY_PORT): a 53-byte registration (byte0 34, byte2 146) names the
  controller (account, digest printed); a Wire packet from anyone else is a rig's: it is forwarded
  as is to the registered controller. A packet from the controller goes to the rig its "pcid" names
  (to every rig when it names none). Rigs use it with rig.py --controller 127.0.0.1 --port RELAY_PORT.
Cloud OS status: GET /api/os/status?id=ID&account=A -> {"status": the last report the relay
  forwarded for that rig to that account}; 404 when there is none.
Stdlib only; nothing canned: every answer comes from what was given.
"""
import argparse, base64, json, os, socket, sys, threading, uuid, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

MASK = bytes(((i + 1) * (i + 2)) & 0xFF for i in range(7))
lock = threading.Lock()


def decode(packet):
    data = bytearray(packet)
    for i in range(7):
        data[2 + i] ^= MASK[i]
    return json.loads(zlib.decompress(bytes(data)).decode("utf-16-le"))


def load(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def save(path, value):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(value, f, ensure_ascii=False, indent=1)
    os.replace(path + ".tmp", path)


def queue(folder, request):
    with lock:
        items = load(os.path.join(folder, "queue.json"), [])
        request.setdefault("id", uuid.uuid4().hex[:12])
        items.append(request)
        save(os.path.join(folder, "queue.json"), items)
    return request


class Relay:
    def __init__(self, port):
        self.sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        self.sock.bind(("127.0.0.1", port))
        self.controller, self.account, self.rigs, self.status = None, None, {}, {}

    def run(self):
        while True:
            packet, source = self.sock.recvfrom(65535)
            if len(packet) == 53 and packet[0] == 34 and packet[2] == 146:
                self.controller, self.account = source, packet[35:].rstrip(b"\0").decode("ascii", "replace")
                print("relay: registration from %s:%d account=%s digest=%s" % (*source, self.account, packet[19:35].hex()), flush=True)
                continue
            try:
                msg = decode(packet)
            except Exception:
                continue
            if source == self.controller:
                targets = [self.rigs[msg["pcid"]]] if msg.get("pcid") in self.rigs else list(self.rigs.values())
                for rig in targets:
                    self.sock.sendto(packet, rig)
                print("relay: controller %r -> %s" % (msg.get("cmd"), targets), flush=True)
            elif msg.get("pcid"):
                self.rigs[msg["pcid"]] = source
                if msg.get("cmd") == "broadcast":
                    self.status[(self.account, msg["pcid"])] = msg
                if self.controller:
                    self.sock.sendto(packet, self.controller)


def portal(folder, relay):
    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, value):
            body = json.dumps(value, ensure_ascii=False).encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            url = urlparse(self.path)
            q = {k: v[0] for k, v in parse_qs(url.query).items()}
            status = relay.status.get((q.get("account"), q.get("id")))
            if url.path != "/api/os/status" or status is None:
                return self.answer(404, {"error": "no status"})
            self.answer(200, {"status": status})

        def do_POST(self):
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8") or "{}")
            path = urlparse(self.path).path
            if path == "/api/portal/queue":
                return self.answer(200, queue(folder, body))
            if path != "/api/portal/sync":
                return self.answer(404, {"error": "unknown"})
            with lock:
                save(os.path.join(folder, "fleet.json"), body.get("fleet", []))
                save(os.path.join(folder, "maintenance.json"), body.get("maintenance", []))
                replies = load(os.path.join(folder, "replies.json"), []) + body.get("replies", [])
                for reply in body.get("replies", []):
                    image = (reply.get("snapshot") or {}).get("image", "")
                    if image.startswith("data:image/jpeg;base64,"):
                        with open(os.path.join(folder, "screen-%s.jpg" % reply.get("device")), "wb") as f:
                            f.write(base64.b64decode(image.split(",", 1)[1]))
                    print("portal: reply %s" % json.dumps({k: v for k, v in reply.items() if k != "snapshot"}, ensure_ascii=False), flush=True)
                save(os.path.join(folder, "replies.json"), replies)
                requests = load(os.path.join(folder, "queue.json"), [])
                save(os.path.join(folder, "queue.json"), [])
            print("portal: sync from %s: %d rigs, %d repair rows, %d replies, %d requests out" % (
                body.get("account"), len(body.get("fleet", [])), len(body.get("maintenance", [])), len(body.get("replies", [])), len(requests)), flush=True)
            self.answer(200, {"requests": requests})

        def log_message(self, *args):
            pass
    return Handler


def main():
    if len(sys.argv) == 4 and sys.argv[1] == "--queue":
        print(json.dumps(queue(sys.argv[2], json.loads(sys.argv[3])), ensure_ascii=False))
        return
    p = argparse.ArgumentParser(description="Stand-in for the maker's cloud: portal, relay, cloud OS status")
    p.add_argument("--data", required=True)
    p.add_argument("--port", type=int, default=8080)
    p.add_argument("--relay-port", type=int, default=9170)
    args = p.parse_args()
    os.makedirs(args.data, exist_ok=True)
    relay = Relay(args.relay_port)
    threading.Thread(target=relay.run, daemon=True).start()
    print("cloud: portal http://127.0.0.1:%d/ relay udp 127.0.0.1:%d data %s" % (args.port, args.relay_port, args.data), flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), portal(args.data, relay)).serve_forever()


if __name__ == "__main__":
    main()
