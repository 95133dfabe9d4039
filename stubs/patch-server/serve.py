#!/usr/bin/env python3
"""Stand-in for the launcher's patch server: a small static HTTPS file server on 127.0.0.1.

It serves --root as it is, after three steps at start: each patches/N folder in it is zipped into N.zip,
approved-client.json names the SHA-256 of --client, and with --offer a newer launcher build is copied
to offer/ and named in launcher-selfupdate.json. The certificate is made once for localhost with openssl
(kept in ~/.cache/patch-server-stand-in) and trusted for Mono with cert-sync --user; clients use https://localhost:PORT/.
"""
import argparse, functools, hashlib, http.server, json, os, shutil, ssl, subprocess, zipfile

parser = argparse.ArgumentParser()
parser.add_argument("--root", required=True, help="folder to serve")
parser.add_argument("--port", type=int, default=int(os.environ.get("PATCH_SERVER_PORT", "8443")))
parser.add_argument("--client", help="game client whose SHA-256 approved-client.json names")
parser.add_argument("--offer", help="folder holding a newer LegacyConquerLauncher.exe and LegacyUpdate.exe")
parser.add_argument("--offer-version", help="the offered launcher's version")
args = parser.parse_args()
root = os.path.abspath(args.root)
base = f"https://localhost:{args.port}/"


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest().upper()


patches = os.path.join(root, "patches")
for name in os.listdir(patches) if os.path.isdir(patches) else []:
    folder = os.path.join(patches, name)
    with zipfile.ZipFile(os.path.join(root, name + ".zip"), "w") as archive:
        for where, _, files in os.walk(folder):
            for file in files:
                archive.write(os.path.join(where, file), os.path.relpath(os.path.join(where, file), folder))

if args.client:
    with open(os.path.join(root, "approved-client.json"), "w") as f:
        json.dump({"sha256": sha256(args.client)}, f)

if args.offer:
    os.makedirs(os.path.join(root, "offer"), exist_ok=True)
    for name in ("LegacyConquerLauncher.exe", "LegacyUpdate.exe"):
        shutil.copy(os.path.join(args.offer, name), os.path.join(root, "offer", name))
    offered = lambda name: os.path.join(root, "offer", name)
    with open(os.path.join(root, "launcher-selfupdate.json"), "w") as f:
        json.dump({"version": args.offer_version,
                   "url": base + "offer/LegacyConquerLauncher.exe", "sha256": sha256(offered("LegacyConquerLauncher.exe")),
                   "updaterUrl": base + "offer/LegacyUpdate.exe", "updaterSha256": sha256(offered("LegacyUpdate.exe"))}, f)

tls = os.path.join(os.path.expanduser("~"), ".cache", "patch-server-stand-in")
cert, key = os.path.join(tls, "cert.pem"), os.path.join(tls, "key.pem")
if not os.path.exists(cert):
    os.makedirs(tls, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"patch server stand-in serving {root} at {base}", flush=True)
server.serve_forever()
