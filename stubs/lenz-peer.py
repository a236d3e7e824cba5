#!/usr/bin/env python3
"""Stand-in for a Lenz command station behind its serial or LAN interface, for TELLETRA tries and
tests. It is not a command station: it decodes the frames it receives, keeps a track-power state,
answers status, power and accessory requests at once, and sends feedback frames on stdin commands.

Modes:  --pty PATH [--bare]   the far end of a socat pty pair (--bare: no FF FE / FF FD prefixes)
        --tcp HOST:PORT       listen there (127.0.0.1), one client at a time
stdin:  "fb A D A D ..." sends a 4N feedback frame, "estop" sends 81 00, "on"/"off" send 61 01 / 61 00.
"""
import argparse
import os
import select
import socket
import sys


def xor(data):
    value = 0
    for b in data:
        value ^= b
    return value


class Peer:
    def __init__(self, bare):
        self.bare = bare
        self.power_on = False
        self.buffer = bytearray()

    def frame(self, body):
        body = bytes(body) + bytes([xor(body)])
        return body if self.bare else b"\xff\xfd" + body

    def decode(self, body):
        header = body[0]
        if body[:2] == b"\x21\x24":
            return "status request"
        if body[:2] == b"\x21\x81":
            return "power on"
        if body[:2] == b"\x21\x80":
            return "power off"
        if header == 0x52 and len(body) >= 3:
            aa, bb = body[1], body[2]
            return "accessory %d output %d bit3 %d" % (aa * 4 + ((bb >> 1) & 3) + 1, bb & 1, (bb >> 3) & 1)
        return "header %02x" % header

    def reply(self, body):
        if body[:2] == b"\x21\x24":
            return self.frame([0x62, 0x22, 0x00 if self.power_on else 0x01])
        if body[:2] == b"\x21\x81":
            self.power_on = True
            return self.frame([0x61, 0x01])
        if body[:2] == b"\x21\x80":
            self.power_on = False
            return self.frame([0x61, 0x00])
        if body[:1] == b"\x52":
            return self.frame([0x01, 0x04])
        return None

    def receive(self, data):
        """Log each complete frame and return the replies to send."""
        self.buffer += data
        replies = []
        while True:
            if not self.bare:
                start = self.buffer.find(b"\xff\xfe")
                if start < 0:
                    del self.buffer[:max(0, len(self.buffer) - 1)]
                    return replies
                del self.buffer[:start]
                offset = 2
            else:
                offset = 0
            if len(self.buffer) < offset + 1:
                return replies
            length = offset + 1 + (self.buffer[offset] & 0x0F) + 1
            if len(self.buffer) < length:
                return replies
            raw = bytes(self.buffer[:length])
            del self.buffer[:length]
            body = raw[offset:-1]
            check = "" if xor(body) == raw[-1] else " (bad XOR)"
            print("RX %s %s%s" % (raw.hex(" "), self.decode(body), check), flush=True)
            answer = self.reply(body)
            if answer:
                replies.append(answer)

    def command(self, line):
        parts = line.split()
        if not parts:
            return None
        if parts[0] == "fb" and len(parts) >= 5 and len(parts) % 2 == 1:
            values = [int(p) for p in parts[1:]]
            return self.frame([0x40 | len(values)] + values)
        if parts[0] == "estop":
            return self.frame([0x81, 0x00])
        if parts[0] in ("on", "off"):
            self.power_on = parts[0] == "on"
            return self.frame([0x61, 0x01 if self.power_on else 0x00])
        print("unknown command: %s" % line.strip(), flush=True)
        return None


def serve(peer, read, write, waitable):
    while True:
        ready, _, _ = select.select([waitable, sys.stdin], [], [])
        if waitable in ready:
            data = read()
            if not data:
                return True
            for answer in peer.receive(data):
                write(answer)
                print("TX %s" % answer.hex(" "), flush=True)
        if sys.stdin in ready:
            line = sys.stdin.readline()
            if not line:
                return False
            out = peer.command(line)
            if out:
                write(out)
                print("TX %s" % out.hex(" "), flush=True)


def main():
    parser = argparse.ArgumentParser(description="Lenz command station stand-in")
    parser.add_argument("--pty")
    parser.add_argument("--bare", action="store_true")
    parser.add_argument("--tcp")
    args = parser.parse_args()
    peer = Peer(args.bare)
    if args.pty:
        fd = os.open(args.pty, os.O_RDWR | os.O_NOCTTY)
        print("lenz-peer ready on %s" % args.pty, flush=True)
        serve(peer, lambda: os.read(fd, 4096), lambda b: os.write(fd, b), fd)
        return 0
    if args.tcp:
        host, port = args.tcp.rsplit(":", 1)
        listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        listener.bind((host, int(port)))
        listener.listen(1)
        print("lenz-peer listening on %s" % args.tcp, flush=True)
        while True:
            client, _ = listener.accept()
            print("client connected", flush=True)
            peer.buffer = bytearray()
            if not serve(peer, lambda: client.recv(4096), client.sendall, client):
                return 0
            client.close()
            print("client closed", flush=True)
    parser.error("give --pty PATH or --tcp HOST:PORT")


if __name__ == "__main__":
    sys.exit(main())
