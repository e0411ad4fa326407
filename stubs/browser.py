#!/usr/bin/env python3
"""Stand-in for the browser that starts the program through native messaging.

Usage: browser.py PROGRAM.exe [REQUESTS]
Starts the program under mono, sends each request (one JSON object per line, from the file
REQUESTS or typed on standard input) as a native-messaging frame (4-byte little-endian length,
then UTF-8 JSON) and prints each framed reply on one line. A request may leave out sessionId,
requestId and hostUri: they default to "session-1", a counter and GARDELIX_HOST_URI (or
http://127.0.0.1/). Ends when the input ends or the program exits.
"""
import json, os, struct, subprocess, sys


def read_frame(stream):
    head = stream.read(4)
    if len(head) < 4:
        return None
    (length,) = struct.unpack("<I", head)
    return json.loads(stream.read(length).decode("utf-8"))


def main():
    program = os.path.abspath(sys.argv[1])
    source = open(sys.argv[2], encoding="utf-8") if len(sys.argv) > 2 else sys.stdin
    proc = subprocess.Popen(["mono", program], stdin=subprocess.PIPE, stdout=subprocess.PIPE,
                            cwd=os.path.dirname(program))
    counter = 0
    for line in source:
        line = line.strip()
        if not line or line.startswith("#"):
            continue
        counter += 1
        request = json.loads(line)
        request.setdefault("sessionId", "session-1")
        request.setdefault("requestId", str(counter))
        request.setdefault("hostUri", os.environ.get("GARDELIX_HOST_URI", "http://127.0.0.1/"))
        request.setdefault("data", {})
        body = json.dumps(request, ensure_ascii=False).encode("utf-8")
        try:
            proc.stdin.write(struct.pack("<I", len(body)) + body)
            proc.stdin.flush()
        except BrokenPipeError:
            break
        reply = read_frame(proc.stdout)
        if reply is None:
            break
        print(json.dumps(reply, ensure_ascii=False), flush=True)
    proc.stdin.close()
    sys.exit(proc.wait())


if __name__ == "__main__":
    main()
