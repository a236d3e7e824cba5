#!/usr/bin/env python3
"""Stand-in for a CBUS USB interface (text frames over serial), for TELLETRA tries and tests. It is
not a CBUS network: it sits at the far end of a socat pseudo-terminal pair, prints each frame it
receives with a decode, answers RLOC with PLOC (sessions 1, 2, 3, ...), and sends ACON/ACOF
frames for the stdin commands "on N E" / "off N E".

Start: socat -d -d pty,raw,echo=0,link=/dev/ttyUSB90 pty,raw,echo=0,link=cbus-peer.pty &
       python3 stubs/cbus-peer.py cbus-peer.pty
"""
import os
import select
import sys

OPCODES = {"90": "ACON", "91": "ACOF", "40": "RLOC", "E1": "PLOC", "63": "ERR", "21": "KLOC", "23": "DKEEP",
           "47": "DSPD", "49": "DFNON", "4A": "DFNOF", "44": "STMOD", "0A": "RESTP", "82": "WCVO"}


def decode(frame):
    if len(frame) < 9 or frame[1] not in "Ss":
        return "unknown"
    opc = frame[7:9].upper()
    text = OPCODES.get(opc, "opcode " + opc)
    if opc in ("90", "91") and len(frame) >= 18:
        text += " node %d event %d" % (int(frame[9:13], 16), int(frame[13:17], 16))
    return text


def main():
    if len(sys.argv) != 2:
        sys.stderr.write("usage: cbus-peer.py PTY\n")
        return 2
    fd = os.open(sys.argv[1], os.O_RDWR | os.O_NOCTTY)
    buffer = ""
    session = 0
    print("cbus-peer ready on %s" % sys.argv[1], flush=True)
    while True:
        ready, _, _ = select.select([fd, sys.stdin], [], [])
        if fd in ready:
            data = os.read(fd, 4096)
            if not data:
                return 0
            buffer += data.decode("ascii", "replace")
            while ":" in buffer and ";" in buffer[buffer.index(":"):]:
                start = buffer.index(":")
                end = buffer.index(";", start)
                frame = buffer[start:end + 1]
                buffer = buffer[end + 1:]
                print("RX %s %s" % (frame, decode(frame)), flush=True)
                if frame[7:9].upper() == "40" and len(frame) >= 14:
                    session += 1
                    os.write(fd, (":SB020NE1%02X%s00000000;" % (session, frame[9:13].upper())).encode())
        if sys.stdin in ready:
            line = sys.stdin.readline()
            if not line:
                return 0
            parts = line.split()
            if len(parts) == 3 and parts[0] in ("on", "off"):
                frame = ":SB020N%s%04X%04X;" % ("90" if parts[0] == "on" else "91", int(parts[1]), int(parts[2]))
                os.write(fd, frame.encode())
                print("TX %s" % frame, flush=True)
            elif parts:
                print("unknown command: %s" % line.strip(), flush=True)


if __name__ == "__main__":
    sys.exit(main())
