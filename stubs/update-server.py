#!/usr/bin/env python3
"""Stand-in for the maker's update server, which is not available.

publish TREE VERSION OUT: writes OUT/windows.json, signed with the stand-in key in
stubs/release-key.xml, whose plan lists every file of TREE that differs from the bundled baseline
(src/baseline.gz) and a null entry for every baseline file that TREE lacks, and OUT/files/<sha256>
holding each listed file.
serve OUT PORT: serves OUT over HTTP on 127.0.0.1:PORT, with Python's http.server."""
import base64, functools, gzip, hashlib, http.server, json, os, shutil, sys, xml.etree.ElementTree

HERE = os.path.dirname(os.path.abspath(__file__))
# DER prefix of a SHA-256 DigestInfo, as PKCS#1 v1.5 signatures wrap the digest.
SHA256_INFO = bytes.fromhex("3031300d060960864801650304020105000420")


def sign(payload):
    key = xml.etree.ElementTree.parse(os.path.join(HERE, "release-key.xml")).getroot()
    modulus, exponent = (int.from_bytes(base64.b64decode(key.find(name).text), "big") for name in ("Modulus", "D"))
    size = (modulus.bit_length() + 7) // 8
    digest = SHA256_INFO + hashlib.sha256(payload).digest()
    padded = b"\x00\x01" + b"\xff" * (size - len(digest) - 3) + b"\x00" + digest
    return pow(int.from_bytes(padded, "big"), exponent, modulus).to_bytes(size, "big")


def publish(tree, version, out):
    baseline = {}
    with gzip.open(os.path.join(HERE, "..", "src", "baseline.gz"), "rt") as lines:
        for line in lines:
            digest, size, path = line.rstrip("\n").split("\t")
            baseline[path] = {"size": int(size), "sha256": digest}
    plan = {path: None for path in baseline}
    os.makedirs(os.path.join(out, "files"), exist_ok=True)
    for folder, _, names in os.walk(tree):
        for name in names:
            source = os.path.join(folder, name)
            path = os.path.relpath(source, tree).replace(os.sep, "/")
            with open(source, "rb") as handle:
                data = handle.read()
            pin = {"size": len(data), "sha256": hashlib.sha256(data).hexdigest()}
            if baseline.get(path) == pin:
                del plan[path]
            else:
                plan[path] = pin
                shutil.copyfile(source, os.path.join(out, "files", pin["sha256"]))
    payload = json.dumps({"version": version, "files": plan}).encode()
    envelope = {"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(sign(payload)).decode()}
    with open(os.path.join(out, "windows.json"), "w") as handle:
        json.dump(envelope, handle)


if __name__ == "__main__":
    if len(sys.argv) == 5 and sys.argv[1] == "publish":
        publish(sys.argv[2], int(sys.argv[3]), sys.argv[4])
    elif len(sys.argv) == 4 and sys.argv[1] == "serve":
        handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[2])
        http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3])), handler).serve_forever()
    else:
        sys.exit("usage: update-server.py publish TREE VERSION OUT | serve OUT PORT")
