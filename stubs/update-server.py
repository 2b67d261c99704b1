#!/usr/bin/env python3
"""Stand-in for the vendor's update server and release signing, which are not in this repository.

publish SITE KEYS VERSION PAYLOAD_DIR: makes an RSA signing key once (KEYS/signing-key.pem) and
  writes its public half as KEYS/hex-tuner-update-public-key.json (kid, iss, aud, n, e), the form
  UpdatePublicKey.Load reads; zips PAYLOAD_DIR into SITE/packages/, writes the release notes to
  SITE/notes/VERSION.txt and the signed HTU1.<manifest>.<signature> envelope to
  SITE/CHANNEL/manifest.htu.
serve SITE KEYS: serves SITE over HTTPS on 127.0.0.1 with a certificate from a local CA that it
  adds to the machine's and Mono's trust (update-ca-certificates, cert-sync; needs root).
openssl does the signing and the certificates, Python's http.server the serving.
"""
import argparse
import base64
import functools
import hashlib
import http.server
import json
import os
import re
import shutil
import ssl
import subprocess
import time
import zipfile

ISSUER = "https://updates.stand-in.invalid"
AUDIENCE = "hex-tuner-desktop"
KEY_ID = "stand-in-release-1"
TRUSTED_CA = "/usr/local/share/ca-certificates/hex-tuner-stand-in-ca.crt"


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def openssl(*args, data=None):
    return subprocess.run(("openssl",) + args, input=data, check=True, capture_output=True).stdout


def signing_key(keys):
    os.makedirs(keys, exist_ok=True)
    private = os.path.join(keys, "signing-key.pem")
    if not os.path.exists(private):
        openssl("genrsa", "-out", private, "2048")
    modulus = bytes.fromhex(openssl("rsa", "-in", private, "-noout", "-modulus").decode().strip().split("=", 1)[1])
    exponent = int(re.search(r"publicExponent: (\d+)", openssl("rsa", "-in", private, "-noout", "-text").decode()).group(1))
    public = {"kid": KEY_ID, "iss": ISSUER, "aud": AUDIENCE, "n": b64url(modulus),
              "e": b64url(exponent.to_bytes((exponent.bit_length() + 7) // 8, "big"))}
    with open(os.path.join(keys, "hex-tuner-update-public-key.json"), "w") as output:
        json.dump(public, output)
    return private


def publish(args):
    private = signing_key(args.keys)
    for folder in ("packages", "notes", args.channel):
        os.makedirs(os.path.join(args.site, folder), exist_ok=True)
    package_name = "packages/hex-tuner-%s.zip" % args.version
    files = extracted = 0
    with zipfile.ZipFile(os.path.join(args.site, package_name), "w", zipfile.ZIP_DEFLATED) as archive:
        for folder, _, names in os.walk(args.payload):
            for name in sorted(names):
                path = os.path.join(folder, name)
                archive.write(path, os.path.relpath(path, args.payload).replace(os.sep, "/"))
                files += 1
                extracted += os.path.getsize(path)
    with open(os.path.join(args.site, package_name), "rb") as package:
        data = package.read()
    notes_name = "notes/%s.txt" % args.version
    with open(os.path.join(args.site, notes_name), "w", encoding="utf-8") as notes:
        notes.write("VERSION %s\n%s\n" % (args.version, args.notes))
    manifest = {"iss": ISSUER, "aud": AUDIENCE, "kid": KEY_ID, "version": args.version, "channel": args.channel,
                "minimum_version": args.minimum, "published_at": int(time.time()),
                "url": args.url + "/" + package_name, "size": len(data), "sha256": hashlib.sha256(data).hexdigest(),
                "package_signature_policy": "htu1-sha256-v1", "entrypoint": "HEX-Tuner.exe",
                "extracted_size": extracted, "file_count": files, "mandatory": False, "rollout_percent": 100,
                "release_notes_url": args.url + "/" + notes_name}
    signing_input = "HTU1." + b64url(json.dumps(manifest).encode("utf-8"))
    signature = openssl("dgst", "-sha256", "-sign", private, data=signing_input.encode("ascii"))
    with open(os.path.join(args.site, args.channel, "manifest.htu"), "w") as envelope:
        envelope.write(signing_input + "." + b64url(signature) + "\n")
    print("published %s: %s/%s/manifest.htu" % (args.version, args.url, args.channel))


def serve(args):
    os.makedirs(args.keys, exist_ok=True)
    ca_key, ca_cert = os.path.join(args.keys, "ca-key.pem"), os.path.join(args.keys, "ca.pem")
    server_key, server_cert = os.path.join(args.keys, "server-key.pem"), os.path.join(args.keys, "server.pem")
    if not os.path.exists(ca_cert):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_key, "-out", ca_cert,
                "-days", "3650", "-subj", "/CN=Stand-in update CA")
    if not os.path.exists(server_cert):
        request, extensions = os.path.join(args.keys, "server.csr"), os.path.join(args.keys, "server.ext")
        with open(extensions, "w") as output:
            output.write("subjectAltName=IP:127.0.0.1,DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
        openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", server_key, "-out", request, "-subj", "/CN=localhost")
        openssl("x509", "-req", "-in", request, "-CA", ca_cert, "-CAkey", ca_key, "-CAcreateserial",
                "-out", server_cert, "-days", "825", "-extfile", extensions)
    with open(ca_cert) as current:
        ca_text = current.read()
    if not os.path.exists(TRUSTED_CA) or open(TRUSTED_CA).read() != ca_text:
        shutil.copyfile(ca_cert, TRUSTED_CA)
        subprocess.run(["update-ca-certificates"], check=True, stdout=subprocess.DEVNULL)
        subprocess.run(["cert-sync", "/etc/ssl/certs/ca-certificates.crt"], check=True, stdout=subprocess.DEVNULL)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.site)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(server_cert, server_key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving %s at https://localhost:%d/ (127.0.0.1)" % (args.site, args.port), flush=True)
    server.serve_forever()


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    commands = parser.add_subparsers(dest="command", required=True)
    publisher = commands.add_parser("publish")
    publisher.add_argument("site")
    publisher.add_argument("keys")
    publisher.add_argument("version")
    publisher.add_argument("payload")
    publisher.add_argument("--channel", default="stable-win7")
    publisher.add_argument("--minimum", default="0.0.0")
    publisher.add_argument("--url", default="https://localhost:8443")
    publisher.add_argument("--notes", default="Stand-in release notes.")
    publisher.set_defaults(run=publish)
    server = commands.add_parser("serve")
    server.add_argument("site")
    server.add_argument("keys")
    server.add_argument("--port", type=int, default=8443)
    server.set_defaults(run=serve)
    args = parser.parse_args()
    args.run(args)


if __name__ == "__main__":
    main()
