#!/usr/bin/env python3
# Stand-in for the native auth bridge (Prinolor.AuthBridge.exe / Community.AuthBridge.exe), not the real component.
# Args: <pipe name> <slot id> <scope hex or -> <shared 1|0>. Pipe protocol: see PrinolorElevatedBridgeSession.cs.
import fcntl, json, os, socket, subprocess, sys, tempfile, time


def client_root(path):
    while not os.path.isdir(os.path.join(path, "game")):
        parent = os.path.dirname(path)
        if parent == path:
            sys.exit(2)
        path = parent
    return path


def write_pids(runtime, slot, pids):
    path = os.path.join(runtime, "slot-%d.pid" % slot)
    with open(path + ".tmp", "w") as f:
        f.write(" ".join(str(p) for p in pids) + "\n")
    os.replace(path + ".tmp", path)


def main():
    if len(sys.argv) != 5:
        sys.exit(2)
    pipe, slot = sys.argv[1], int(sys.argv[2])
    here = os.path.dirname(os.path.abspath(__file__))
    runtime = os.path.join(client_root(os.getcwd()), ".synotec-runtime")
    os.makedirs(runtime, exist_ok=True)
    conn = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    conn.connect(os.path.join(tempfile.gettempdir(), "CoreFxPipe_" + pipe))
    stream = conn.makefile("rw", encoding="utf-8", newline="\n")

    def send(**message):
        stream.write(json.dumps(message) + "\n")
        stream.flush()

    lock = open(os.path.join(runtime, "slot-%d.lock" % slot), "a+")
    try:
        fcntl.flock(lock, fcntl.LOCK_EX | fcntl.LOCK_NB)
    except OSError:
        send(type="failed", reason="SLOT_HELD")
        sys.exit(3)
    write_pids(runtime, slot, [os.getpid()])
    send(type="ready", slot=slot, pid=os.getpid())
    line = stream.readline()
    if not line:
        sys.exit(4)
    commit = json.loads(line)
    if commit.get("type") != "commit":
        send(type="failed", reason="BAD_COMMIT")
        sys.exit(4)
    if commit["expires"] <= time.time():
        send(type="failed", reason="EXPIRED")
        sys.exit(5)
    try:
        game = subprocess.Popen([os.path.join(here, "dj2.exe"), commit["account"], commit["session"], str(slot)], cwd=here)
    except OSError:
        send(type="failed", reason="GAME_START")
        sys.exit(6)
    write_pids(runtime, slot, [os.getpid(), game.pid])
    send(type="started", gamePid=game.pid)
    conn.close()
    sys.exit(game.wait())


main()
