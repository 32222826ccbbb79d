#!/usr/bin/env python3
"""Makes the plain release bundle that Manor's setup carries (Install.cs's Bundle), as Manor's release
tool would: a stand-in, since that tool and the real releases aren't here. Into the folder given
(default .cache/bundle) it writes, at the folder's top:
  bundle.json          {manor: {id, name, version, commit, built, file, kind}, agents: [...], built}
  SHA256SUMS.txt       "<lowercase sha-256>  <file>", one line a release
  castellan-1.0.0.zip  Castellan's stand-in (stubs/castellan): release.json, staff.json, roles.json,
                       src/cli.ts (its installer), src/page.js (its page)
  quill-0.4.0.zip, ledger-0.2.1.zip   two staff releases: release.json, src/cli.ts
  node-v22.23.3-win-x64.zip, node-v22.23.3-win-arm64.zip   Node as the setup carries it beside them
                       (NodeRuntime.Carried; listed in SHA256SUMS.txt only): node-v22.23.3-win-<arch>/node.exe,
                       the stand-in stubs/node/node.cs built with mcs (Mono's compiler)
Manor's build carries that folder when it is .cache/bundle, or with -p:ManorBundle=<folder> (as releases/<file>).
The same sources give the same bytes, but for node.exe: the entries' dates and the cards' dates are the commit's.

    python3 stubs/bundle/make-bundle.py [FOLDER]
"""
import hashlib, json, os, subprocess, sys, zipfile

stubs = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
castellan = os.path.join(stubs, "castellan")
repo = os.path.dirname(stubs)
out = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(repo, ".cache", "bundle"))


def git(*args):
    try:
        return subprocess.run(["git", "-C", repo, *args], capture_output=True, text=True, check=True).stdout.strip()
    except (OSError, subprocess.CalledProcessError):
        return ""


commit = git("log", "-1", "--format=%h", "--", "stubs/castellan")
built = git("log", "-1", "--format=%cI", "--", "stubs/castellan") or "1980-01-01T00:00:00Z"


def card(id, name, version):
    return {"id": id, "name": name, "version": version, "commit": commit, "dirty": False, "built": built}


def pack(file, entries):
    """A zip of (name, bytes) entries, with fixed dates so that the same sources give the same zip."""
    with zipfile.ZipFile(os.path.join(out, file), "w", zipfile.ZIP_DEFLATED) as zip:
        for name, data in entries:
            zip.writestr(zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)


def source(*parts):
    return open(os.path.join(castellan, *parts), "rb").read()


def as_json(value):
    return (json.dumps(value, indent=2) + "\n").encode("utf-8")


os.makedirs(out, exist_ok=True)
manor = card("manor", "Castellan", "1.0.0")
pack("castellan-1.0.0.zip", [("release.json", as_json(manor)), ("staff.json", source("staff.json")),
                             ("roles.json", source("roles.json")), ("src/cli.ts", source("src", "cli.ts")),
                             ("src/page.js", source("src", "page.js"))])
bundle = {"manor": dict(manor, file="castellan-1.0.0.zip", kind="node"), "agents": [], "built": built}
for id, name, version in (("quill", "Quill", "0.4.0"), ("ledger", "Ledger", "0.2.1")):
    file = f"{id}-{version}.zip"
    pack(file, [("release.json", as_json(card(id, name, version))), ("src/cli.ts", source("staff", "cli.ts"))])
    bundle["agents"].append(dict(card(id, name, version), file=file))

node = os.path.join(out, "node.exe")
subprocess.run(["mcs", "-nologo", "-out:" + node, os.path.join(stubs, "node", "node.cs")], check=True)
for arch in ("x64", "arm64"):
    pack(f"node-v22.23.3-win-{arch}.zip", [(f"node-v22.23.3-win-{arch}/node.exe", open(node, "rb").read())])
os.remove(node)

files = [bundle["manor"]["file"]] + [a["file"] for a in bundle["agents"]]
with open(os.path.join(out, "bundle.json"), "wb") as f:
    f.write(as_json(bundle))
with open(os.path.join(out, "SHA256SUMS.txt"), "w", newline="\n") as f:
    for file in files + [f"node-v22.23.3-win-{arch}.zip" for arch in ("x64", "arm64")]:
        f.write(hashlib.sha256(open(os.path.join(out, file), "rb").read()).hexdigest() + "  " + file + "\n")
print(f"The plain bundle is in {out}: bundle.json, SHA256SUMS.txt, " + ", ".join(files) + ", and Node's two zips")
