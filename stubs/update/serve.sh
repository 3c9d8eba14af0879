#!/usr/bin/env bash
# Stand-in for the vendor's update server (jobs 14 and 17): makes an update package from a built
# terminal folder and serves it over plain HTTP on 127.0.0.1 with python3's http.server.
# The package is MLN-v<VERSION>.zip (every file of APP_DIR but *.pdb, plus CHANGES.txt) and
# manifest.json as UpdateInfo.Parse reads it: version, url, notes, size, sha256 of the zip and
# files[{path, sha256}] of every entry. The terminal asks <update_url>/manifest.json.
# The files are the same build as APP_DIR: only the manifest's version is newer, so after the
# swap the terminal still calls itself v3.12.2 and a later check offers the package again.
# http.server ignores Range, so a resumed download starts over (the terminal handles that).
#
# usage: stubs/update/serve.sh [APP_DIR] [VERSION] [PORT] [OUT_DIR]
#   defaults: bin (the build output at the repository root), 3.12.3, 8765, /tmp/mln-update-server
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
app="${1:-$root/bin}"
ver="${2:-3.12.3}"
port="${3:-8765}"
out="${4:-/tmp/mln-update-server}"
[ -f "$app/MoistureLinkNeo.exe" ] || { echo "no MoistureLinkNeo.exe in $app (build first)" >&2; exit 1; }
mkdir -p "$out"

python3 - "$app" "$ver" "$port" "$out" <<'PY'
import hashlib, json, os, sys, zipfile
app, ver, port, out = sys.argv[1:5]
name = "MLN-v%s.zip" % ver
sha = lambda b: hashlib.sha256(b).hexdigest()
entries = {}
for d, _, names in os.walk(app):
    for n in sorted(names):
        p = os.path.join(d, n)
        rel = os.path.relpath(p, app).replace(os.sep, "/")
        if n.endswith(".pdb") or rel.startswith(("_update_backup/", "logs/")):
            continue
        with open(p, "rb") as f:
            entries[rel] = f.read()
entries["CHANGES.txt"] = ("MoistureLinkNeo %s\r\nUpdate package made by stubs/update/serve.sh from %s\r\n"
                          % (ver, os.path.abspath(app))).encode()
zpath = os.path.join(out, name)
with zipfile.ZipFile(zpath, "w", zipfile.ZIP_DEFLATED) as z:
    for rel, data in entries.items():
        z.writestr(rel, data)
with open(zpath, "rb") as f:
    zdata = f.read()
manifest = {
    "version": ver,
    "url": "http://127.0.0.1:%s/%s" % (port, name),
    "notes": "v%s (local update server stand-in)" % ver,
    "size": len(zdata),
    "sha256": sha(zdata),
    "files": [{"path": rel, "sha256": sha(data)} for rel, data in entries.items()],
}
with open(os.path.join(out, "manifest.json"), "w") as f:
    json.dump(manifest, f, indent=1)
print("package %s (%d bytes, %d files) and manifest.json in %s" % (name, len(zdata), len(entries), out))
PY

echo "config.txt: update_url=http://127.0.0.1:$port"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out"
