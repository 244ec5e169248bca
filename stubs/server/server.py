#!/usr/bin/env python3
"""Stand-in of the central server that hands out the agents' jobs: https on 127.0.0.1 at
/servlet/AgentServlet, with a self-signed certificate for localhost and 127.0.0.1 that it makes
with openssl beside this file (trust it in Mono with: cert-sync --user stubs/server/cert.pem).
GET requests answer by RequestType: PingTest, AuthenticateAgent (against --token) and FetchJobs
(the next job file of DATA/jobs, each once, else No_Jobs). A multipart POST is saved in
DATA/uploads: the file under its own name, the fields beside it as <name>.fields.json.

    python3 stubs/server/server.py --port 8443 --token TOKEN --data DATA
"""
import argparse
import email.parser
import email.policy
import json
import os
import ssl
import subprocess
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem")
PATH = "/servlet/AgentServlet"


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, text):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != PATH:
            return self.answer(404, "Not found")
        params = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        kind = params.get("RequestType")
        if kind == "PingTest":
            self.answer(200, "PING_SUCCESSS")
        elif kind == "AuthenticateAgent":
            self.answer(200, "AUTHENTICATED" if params.get("authToken") == self.server.token else "AUTHENTICATION_FAILED")
        elif kind == "FetchJobs":
            self.answer(200, self.next_job())
        else:
            self.answer(400, "Unknown RequestType")

    def next_job(self):
        folder = os.path.join(self.server.data, "jobs")
        for name in sorted(os.listdir(folder)):
            path = os.path.join(folder, name)
            with open(path) as f:
                job = f.read()
            os.remove(path)
            return job
        return "No_Jobs"

    def do_POST(self):
        if urlsplit(self.path).path != PATH:
            return self.answer(404, "Not found")
        body = self.rfile.read(int(self.headers["Content-Length"]))
        head = b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n"
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
        fields, files = {}, {}
        for part in message.iter_parts():
            data = part.get_payload(decode=True)
            if part.get_filename():
                files[os.path.basename(part.get_filename())] = data
            else:
                fields[part.get_param("name", header="content-disposition")] = data.decode()
        folder = os.path.join(self.server.data, "uploads")
        for name, data in files.items():
            with open(os.path.join(folder, name), "wb") as f:
                f.write(data)
            with open(os.path.join(folder, name + ".fields.json"), "w") as f:
                json.dump(fields, f)
        self.answer(200, "UPLOADED" if files else "NO_FILE")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--token", required=True)
    parser.add_argument("--data", default=os.path.join(HERE, "data"))
    args = parser.parse_args()
    if not os.path.exists(CERT):
        # A subject of its own: cert-sync files a certificate under its subject's hash, and one
        # that replaces an older stand-in's certificate of the same subject is deleted with it.
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost/OU=" + os.urandom(4).hex(), "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
                        "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
    for folder in ("jobs", "uploads"):
        os.makedirs(os.path.join(args.data, folder), exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.token, server.data = args.token, args.data
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving on port", server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
