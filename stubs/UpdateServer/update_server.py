#!/usr/bin/env python3
"""Stand-in for the maker's update server (UpdateService.DefaultManifestUrl), which cannot be had here.

Serves on 127.0.0.1:PORT
  /updates/latest.json        the manifest UpdateManifestParser reads: {"versions": [{version, releaseDate,
                              releaseNotes, downloadUrl, sha256, mandatory}]} with the one VERSION given
  /packages/Dorrarel-VERSION.zip  the package: a zip of a Dorrarel build stamped VERSION (built here with
                              `dotnet build -p:Version=VERSION` unless --package-dir names a folder to zip)
The manifest's sha256 is computed from the zip when the server starts; the zip is read from disk on every
request, so a package changed after the start no longer matches it.

Usage: update_server.py PORT VERSION [--package-dir DIR] [--work-dir DIR] [--mandatory]
Point Dorrarel at it with <add key="UpdateManifestUrl" value="http://127.0.0.1:PORT/updates/latest.json" />
in Dorrarel.exe.config.
"""
import argparse
import datetime
import hashlib
import http.server
import json
import os
import subprocess
import sys
import zipfile

REPO = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))


def build_dorrarel(version, out_dir):
    """Builds Dorrarel.exe (with its core and JalmeVex.exe) stamped with the given version."""
    if not os.path.exists(os.path.join(out_dir, "Dorrarel.exe")):
        subprocess.run(["dotnet", "build", os.path.join(REPO, "DraneRia.UI", "DraneRia.UI.csproj"),
                        "-nologo", "-v", "q", "-clp:ErrorsOnly", "-c", "Release", "-o", out_dir, f"-p:Version={version}",
                        f"-p:AssemblyVersion={version}", f"-p:FileVersion={version}"],
                       check=True, stdout=sys.stderr)
    return out_dir


def make_zip(source_dir, zip_path):
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as archive:
        for folder, _, files in os.walk(source_dir):
            for name in files:
                full = os.path.join(folder, name)
                archive.write(full, os.path.relpath(full, source_dir))


def sha256_of(path):
    digest = hashlib.sha256()
    with open(path, "rb") as stream:
        for chunk in iter(lambda: stream.read(65536), b""):
            digest.update(chunk)
    return digest.hexdigest()


def main():
    parser = argparse.ArgumentParser(description="Local stand-in for the Dorrarel update server.")
    parser.add_argument("port", type=int)
    parser.add_argument("version")
    parser.add_argument("--package-dir", help="folder to zip as the package instead of building Dorrarel")
    parser.add_argument("--work-dir", help="where the build and the zip go (default /tmp/dorrarel-update-server)")
    parser.add_argument("--mandatory", action="store_true")
    args = parser.parse_args()

    work_dir = args.work_dir or "/tmp/dorrarel-update-server"
    os.makedirs(work_dir, exist_ok=True)
    source = args.package_dir or build_dorrarel(args.version, os.path.join(work_dir, f"build-{args.version}"))
    package_name = f"Dorrarel-{args.version}.zip"
    zip_path = os.path.join(work_dir, package_name)
    make_zip(source, zip_path)

    base = f"http://127.0.0.1:{args.port}"
    manifest = json.dumps({"versions": [{
        "version": args.version,
        "releaseDate": datetime.date.today().isoformat(),
        "releaseNotes": f"Dorrarel {args.version}, served by the local update stand-in.",
        "downloadUrl": f"{base}/packages/{package_name}",
        "sha256": sha256_of(zip_path),
        "mandatory": args.mandatory,
    }]}, indent=2).encode("utf-8")

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == "/updates/latest.json":
                body, content_type = manifest, "application/json"
            elif self.path == f"/packages/{package_name}":
                with open(zip_path, "rb") as stream:
                    body, content_type = stream.read(), "application/zip"
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Serving {base}/updates/latest.json (version {args.version}, package {zip_path})", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
