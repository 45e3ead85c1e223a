#!/usr/bin/env python3
# Stand-in for the update server (outside code). It serves a folder on 127.0.0.1 with a manifest.json
# in the shape that src/OnlineUpdater.cs reads, made when it starts from the files of the folder:
# NDC.exe (launcher), NDC_Update.pkg (update), NDC_Required.pkg (required), BDC_Module.pkg (modules.bdc),
# each with its url, sha256 and size. A file that the folder lacks is left out of the manifest.
# Prints the manifest's URL once it listens, and logs every request on standard error.
import argparse, functools, hashlib, http.server, json, os

parser = argparse.ArgumentParser()
parser.add_argument("folder")
parser.add_argument("--port", type=int, default=0, help="0 takes a free port")
parser.add_argument("--version", default="1.0.0")
parser.add_argument("--notes", default="")
args = parser.parse_args()


def entry(name):
    path = os.path.join(args.folder, name)
    if not os.path.isfile(path):
        return None
    with open(path, "rb") as f:
        data = f.read()
    return {"url": name, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}


manifest = {
    "version": args.version,
    "notes": args.notes,
    "files": {"launcher": entry("NDC.exe"), "update": entry("NDC_Update.pkg"), "required": entry("NDC_Required.pkg")},
    "modules": {"bdc": entry("BDC_Module.pkg")},
}
with open(os.path.join(args.folder, "manifest.json"), "w", encoding="utf-8") as f:
    json.dump(manifest, f, ensure_ascii=False, indent=2)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
print("http://127.0.0.1:%d/manifest.json" % server.server_address[1], flush=True)
server.serve_forever()
