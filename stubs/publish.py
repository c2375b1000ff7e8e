#!/usr/bin/env python3
"""Publishes a release into the update-service stand-in's folder (stubs/site).

Zips FOLDER as the release package and writes the manifest that the launcher reads:
  client:   updates/prod/latest            (UpdateManifest)
  launcher: updates/launcher/prod/latest   (LauncherManifest)
with the package's size and SHA-256. The URLs are the ones compiled into the launcher.
"""
import argparse, hashlib, json, os, re, zipfile

here = os.path.dirname(os.path.abspath(__file__))
source = open(os.path.join(here, "..", "LanviRel.Updater", "src", "UpdateTransaction.cs")).read()

parser = argparse.ArgumentParser()
parser.add_argument("kind", choices=["client", "launcher"])
parser.add_argument("folder")
parser.add_argument("version")
parser.add_argument("--exe", default="GameClient.exe", help="client executablePath")
parser.add_argument("--required", action="store_true")
parser.add_argument("--preserve", action="append", default=[], help="client additionalPreservedPaths entry")
args = parser.parse_args()

name = "ManifestUrl" if args.kind == "client" else "LauncherManifestUrl"
manifest_url = re.search(r'const string %s = "([^"]+)"' % name, source).group(1)
origin = re.match(r"https://[^/]+", manifest_url).group(0)
release_id = args.version
site = os.path.join(here, "site")

package = "packages/%s-%s.zip" % (args.kind, release_id)
package_path = os.path.join(site, package)
os.makedirs(os.path.dirname(package_path), exist_ok=True)
with zipfile.ZipFile(package_path, "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, files in os.walk(args.folder):
        for file in sorted(files):
            path = os.path.join(folder, file)
            archive.write(path, os.path.relpath(path, args.folder))
data = open(package_path, "rb").read()

manifest = {
    "schemaVersion": 1,
    "channel": "prod",
    "releaseId": release_id,
    "package": {"url": origin + "/" + package, "sizeBytes": len(data), "sha256": hashlib.sha256(data).hexdigest()},
    "required": args.required,
}
if args.kind == "client":
    manifest.update(clientVersion=args.version, executablePath=args.exe, additionalPreservedPaths=args.preserve)
else:
    manifest.update(launcherVersion=args.version, entrypoint="LanviRel.exe")

manifest_path = os.path.join(site, manifest_url[len(origin) + 1:])
os.makedirs(os.path.dirname(manifest_path), exist_ok=True)
with open(manifest_path, "w") as out:
    json.dump(manifest, out, indent=2)
print("published %s %s: %s" % (args.kind, args.version, manifest_path))
