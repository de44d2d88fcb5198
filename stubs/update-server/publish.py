#!/usr/bin/env python3
"""Stand-in for the update server that VallaNix's ManifestClient reads (manifest + packages).

Zips an engine package folder and component folders into OUT and writes OUT/manifest.json with the
real SHA-256 of each zip; serve OUT with `python3 -m http.server --bind 127.0.0.1 PORT --directory OUT`.

  publish.py OUT VERSION [--runtime RID] [--package DIR] [--component PRODUCT VERSION DIR]...
"""
import argparse
import hashlib
import json
import os
import platform
import zipfile


def current_runtime():
    machine = platform.machine().lower()
    arch = {"x86_64": "x64", "amd64": "x64", "aarch64": "arm64", "arm64": "arm64", "i686": "x86"}.get(machine, machine)
    system = {"linux": "linux", "windows": "win", "darwin": "osx"}[platform.system().lower()]
    return f"{system}-{arch}"


def zip_folder(folder, target):
    with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for name in files:
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, folder))
    with open(target, "rb") as handle:
        return hashlib.sha256(handle.read()).hexdigest().upper()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("out")
    parser.add_argument("version")
    parser.add_argument("--runtime", default=current_runtime())
    parser.add_argument("--package")
    parser.add_argument("--component", nargs=3, action="append", default=[], metavar=("PRODUCT", "VERSION", "DIR"))
    args = parser.parse_args()
    os.makedirs(args.out, exist_ok=True)
    manifest = {"version": args.version, "packages": [], "components": []}
    if args.package:
        name = f"GarrobexEngineV2-{args.version}-{args.runtime}.zip"
        sha = zip_folder(args.package, os.path.join(args.out, name))
        manifest["packages"].append({"runtime": args.runtime, "url": name, "sha256": sha})
    for product, version, folder in args.component:
        name = f"{product}-{version}-{args.runtime}.zip"
        sha = zip_folder(folder, os.path.join(args.out, name))
        manifest["components"].append({"product": product, "version": version, "runtime": args.runtime, "url": name, "sha256": sha})
    with open(os.path.join(args.out, "manifest.json"), "w") as handle:
        json.dump(manifest, handle, indent=2)
    print(json.dumps(manifest, indent=2))


if __name__ == "__main__":
    main()
