#!/usr/bin/env python3
# Stand-in for the game client dj2.exe, not the real game. Args: <account> <session> <slot>.
# Appends a JSON line to dj2-launches.log beside itself, then runs DJ2_STUB_SECONDS (default 5) and exits 0;
# with DJ2_STUB_EXIT_REASON set it writes a D_AUTH002_EXIT marker to game/log/client/ui-yyMMdd.txt and exits 1.
import json, os, struct, sys, time

account, session, slot = sys.argv[1], sys.argv[2], int(sys.argv[3])
here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, "dj2-launches.log"), "a") as f:
    f.write(json.dumps({"account": account, "session": session, "slot": slot, "pid": os.getpid()}) + "\n")
reason = os.environ.get("DJ2_STUB_EXIT_REASON")
if reason:
    root = here
    while not os.path.isdir(os.path.join(root, "game")) and os.path.dirname(root) != root:
        root = os.path.dirname(root)
    logs = os.path.join(root, "game", "log", "client")
    os.makedirs(logs, exist_ok=True)
    text = "%s D_AUTH002_EXIT stage=login code=1 reason=%s\r\n" % (time.strftime("%H:%M:%S"), reason)
    data = text.encode("utf-16-le")
    units = struct.unpack("<%dH" % (len(data) // 2), data)
    with open(os.path.join(logs, "ui-%s.txt" % time.strftime("%y%m%d")), "ab") as f:
        f.write(struct.pack("<%dH" % len(units), *(((u << 5) | (u >> 11)) & 0xFFFF for u in units)))
    sys.exit(1)
time.sleep(float(os.environ.get("DJ2_STUB_SECONDS", "5")))
