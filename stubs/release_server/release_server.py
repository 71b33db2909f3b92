#!/usr/bin/env python3
"""Stands in for the release server the launcher asks (Product.Server: GitHub's releases API and its
asset downloads). Serves the releases found in a folder, one subfolder per tag holding that release's
files, over HTTPS on 127.0.0.1, each with a SHA256SUMS and a SHA256SUMS.sig made from those files as
they are at each request. A file named .bad-sig in a release's folder makes its signature not verify.

    python3 release_server.py RELEASES [--port N] [--state DIR]

Its TLS certificate (for 127.0.0.1 and localhost) and signing key are made with openssl in the state
folder, once: a restart with the same --state keeps what the launcher was told to trust.
"""
import argparse, base64, hashlib, json, os, shlex, shutil, ssl, subprocess, tempfile
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

SUMS, SIG, BAD = "SHA256SUMS", "SHA256SUMS.sig", ".bad-sig"


def openssl(*args, data=None):
    return subprocess.run(["openssl", *args], input=data, capture_output=True, check=True).stdout


hashes, signatures = {}, {}


def sha256(path):
    st = os.stat(path)
    key = (path, st.st_size, st.st_mtime_ns)
    if key not in hashes:
        with open(path, "rb") as f:
            hashes[key] = hashlib.file_digest(f, "sha256").hexdigest()
    return hashes[key]


def sign(data):
    """Base64 of the DER ECDSA P-256/SHA-256 signature over data's exact bytes."""
    if data not in signatures:
        signatures[data] = base64.b64encode(openssl("dgst", "-sha256", "-sign", args.sign_key, data=data)) + b"\n"
    return signatures[data]


def tags():
    return [t for t in os.listdir(args.releases) if os.path.isdir(os.path.join(args.releases, t))]


def files(tag):
    """A release's files by name: the folder's own as paths, the sums and signature made from them as bytes."""
    folder = os.path.join(args.releases, tag)
    found = {n: os.path.join(folder, n) for n in sorted(os.listdir(folder))
             if not n.startswith(".") and n not in (SUMS, SIG) and os.path.isfile(os.path.join(folder, n))}
    sums = "".join(f"{sha256(p)}  {n}\n" for n, p in found.items()).encode()
    bad = os.path.exists(os.path.join(folder, BAD))
    return found | {SUMS: sums, SIG: sign(sums + b"not these bytes" if bad else sums)}


def release(tag):
    """A release as GitHub's API describes one."""
    base = f"https://127.0.0.1:{args.port}"
    when = datetime.fromtimestamp(os.stat(os.path.join(args.releases, tag)).st_mtime, timezone.utc)
    return {"tag_name": tag, "draft": False, "prerelease": "-rc." in tag or tag.startswith("nightly-"),
            "published_at": when.strftime("%Y-%m-%dT%H:%M:%SZ"), "html_url": f"{base}/releases/tag/{tag}",
            "target_commitish": "main",
            "assets": [{"name": n, "size": len(f) if isinstance(f, bytes) else os.path.getsize(f),
                        "browser_download_url": f"{base}/download/{tag}/{n}"} for n, f in files(tag).items()]}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        path, query, known = [unquote(p) for p in url.path.split("/")[1:]], parse_qs(url.query), tags()
        if len(path) == 4 and path[0] == "repos" and path[3] == "releases":
            # Newest first, as GitHub lists them, a page at a time.
            listed = sorted((release(t) for t in known), key=lambda r: (r["published_at"], r["tag_name"]), reverse=True)
            size, page = int(query.get("per_page", ["30"])[0]), int(query.get("page", ["1"])[0])
            self.answer(json.dumps(listed[(page - 1) * size:page * size]).encode(), "application/json")
        elif len(path) == 6 and path[0] == "repos" and path[3:5] == ["releases", "tags"] and path[5] in known:
            self.answer(json.dumps(release(path[5])).encode(), "application/json")
        elif len(path) == 3 and path[:2] == ["releases", "tag"] and path[2] in known:
            self.answer("".join(n + "\n" for n in [path[2], ""] + list(files(path[2]))).encode(), "text/plain")
        elif len(path) == 3 and path[0] == "download" and path[1] in known and path[2] in (found := files(path[1])):
            self.answer(found[path[2]], "application/octet-stream")
        else:
            self.answer(b'{"message":"Not Found"}', "application/json", 404)

    def answer(self, body, kind, status=200):
        """Bytes as they are, a file streamed."""
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body) if isinstance(body, bytes) else os.path.getsize(body)))
        self.end_headers()
        if isinstance(body, bytes):
            self.wfile.write(body)
        else:
            with open(body, "rb") as f:
                shutil.copyfileobj(f, self.wfile)

    def log_message(self, format, *a):
        line = f"{self.log_date_time_string()} {format % a}"
        print(line, flush=True)
        with open(args.log, "a") as f:
            print(line, file=f)


parser = argparse.ArgumentParser(description="A stand-in release server on 127.0.0.1.")
parser.add_argument("releases", help="a folder with one subfolder per tag, holding that release's files")
parser.add_argument("--port", type=int, default=0, help="0 (the default) takes any free port")
parser.add_argument("--state", help="where the certificate, keys and request log go (default: a new temp folder)")
args = parser.parse_args()
args.releases = os.path.abspath(args.releases)
state = os.path.abspath(args.state or tempfile.mkdtemp(prefix="release-server-"))
os.makedirs(state, exist_ok=True)
tls_key, tls, args.sign_key, trust, args.log = (os.path.join(state, n) for n in
                                                ("tls.key", "tls.pem", "sign.key", "trust.pem", "requests.log"))
if not os.path.exists(tls):
    openssl("req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:P-256", "-nodes", "-days", "30",
            "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost",
            "-keyout", tls_key, "-out", tls)
if not os.path.exists(trust):
    openssl("genpkey", "-algorithm", "EC", "-pkeyopt", "ec_paramgen_curve:P-256", "-out", args.sign_key)
    openssl("pkey", "-in", args.sign_key, "-pubout", "-out", trust)

server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(tls, tls_key)
server.socket = context.wrap_socket(server.socket, server_side=True)
args.port = server.server_address[1]
print(f"release server on https://127.0.0.1:{args.port}, releases from {args.releases}, requests logged in {args.log}")
for name, value in (("TIMELINK_LAUNCHER_SERVER", f"https://127.0.0.1:{args.port}"),
                    ("TIMELINK_LAUNCHER_TRUST", trust), ("SSL_CERT_FILE", tls)):
    print(f"export {name}={shlex.quote(value)}", flush=True)
server.serve_forever()
