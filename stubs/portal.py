#!/usr/bin/env python3
"""Stand-in for the portal that sign-async and the update download talk to.

Usage: portal.py PORT DIR     (listens on 127.0.0.1:PORT)

DIR holds what the portal has and keeps what it receives:
  batches/BATCH/INDEX.json          a document of a batch, as the portal hands it out
  batches/BATCH/INDEX/FILE_ID       the files of that document
  signed/BATCH/INDEX.json           the signature fields posted for a document
  cancelled/BATCH.json              the cancellation posted for a batch
  files/NAME                        served by GET /files/NAME (an update zip);
                                    GET /files/NAME.sha256 gives its SHA-256 in hex
POST /get with GARDELIX_BATCH_ID and GARDELIX_DOCUMENT_INDEX returns the document, and with
GARDELIX_FILE_ID as well the file. POST /put stores a signature, POST /cancel a cancellation.
Anything the portal does not hold is answered 404.
"""
import hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ROOT = None


def safe(name):
    return os.path.basename(str(name))


class Portal(BaseHTTPRequestHandler):
    def reply(self, code, body=b"", kind="application/octet-stream"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urlparse(self.path).path
        if not path.startswith("/files/"):
            return self.reply(404)
        name = safe(path[len("/files/"):])
        digest = name.endswith(".sha256")
        file = os.path.join(ROOT, "files", name[:-7] if digest else name)
        if not os.path.isfile(file):
            return self.reply(404)
        data = open(file, "rb").read()
        if digest:
            return self.reply(200, hashlib.sha256(data).hexdigest().encode(), "text/plain")
        self.reply(200, data, "application/zip")

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        fields = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True).items()}
        path = urlparse(self.path).path
        batch = safe(fields.get("GARDELIX_BATCH_ID", ""))
        index = safe(fields.get("GARDELIX_DOCUMENT_INDEX", ""))
        if path == "/get":
            if "GARDELIX_FILE_ID" in fields:
                file = os.path.join(ROOT, "batches", batch, index, safe(fields["GARDELIX_FILE_ID"]))
            else:
                file = os.path.join(ROOT, "batches", batch, index + ".json")
            if not os.path.isfile(file):
                return self.reply(404)
            return self.reply(200, open(file, "rb").read())
        if path in ("/put", "/cancel"):
            if path == "/put":
                target = os.path.join(ROOT, "signed", batch, index + ".json")
            else:
                target = os.path.join(ROOT, "cancelled", batch + ".json")
            os.makedirs(os.path.dirname(target), exist_ok=True)
            with open(target, "w", encoding="utf-8") as f:
                json.dump(fields, f, ensure_ascii=False)
            return self.reply(200, b"OK", "text/plain")
        self.reply(404)

    def log_message(self, *args):
        pass


def main():
    global ROOT
    port, ROOT = int(sys.argv[1]), sys.argv[2]
    server = ThreadingHTTPServer(("127.0.0.1", port), Portal)
    print("portal on 127.0.0.1:%d serving %s" % (port, ROOT), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
