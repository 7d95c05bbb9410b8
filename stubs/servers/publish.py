#!/usr/bin/env python3
"""Stand-in for the guide-data and release servers: publishes a guide-data release and a release feed.

The files in stubs/servers/data/ are stand-in guide data; catalog.json and mining.json are copied in
from the app's bundled src/web/data/ unless the data folder has its own. Serve the output folder with
`python3 -m http.server --bind 127.0.0.1 PORT --directory OUT`.
"""
import argparse
import datetime
import hashlib
import json
import os
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
BUNDLED = os.path.join(HERE, "..", "..", "src", "web", "data")


def publish_data(data, out, revision, min_app_version):
    """Writes OUT/<revision>/catalogs.zip and OUT/current.json describing it."""
    files = {}
    for root, _, names in os.walk(data):
        for name in names:
            path = os.path.join(root, name)
            files[os.path.relpath(path, data).replace(os.sep, "/")] = path
    for name in ("catalog.json", "mining.json"):
        files.setdefault(name, os.path.join(BUNDLED, name))
    archive = os.path.join(out, str(revision), "catalogs.zip")
    os.makedirs(os.path.dirname(archive), exist_ok=True)
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as package:
        for name in sorted(files):
            package.write(files[name], name)
    with open(archive, "rb") as stream:
        body = stream.read()
    manifest = {"schema": 1, "revision": revision, "bytes": len(body),
                "minAppVersion": min_app_version, "sha256": hashlib.sha256(body).hexdigest()}
    with open(os.path.join(out, "current.json"), "w") as stream:
        json.dump(manifest, stream)


def publish_feed(path, version, notes):
    """Writes the release feed; version None publishes no release."""
    release = None
    if version is not None:
        now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
        release = {"version": version, "publishedAt": now.isoformat().replace("+00:00", "Z"),
                   "notes": notes or ["Stand-in release " + version + "."]}
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    with open(path, "w") as stream:
        json.dump({"schemaVersion": 1, "release": release}, stream)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("out", help="folder to serve")
    parser.add_argument("--data", default=os.path.join(HERE, "data"), help="guide-data folder")
    parser.add_argument("--revision", type=int, help="publish the data folder as this revision")
    parser.add_argument("--min-app-version", default="1.0.0", help="three-part version")
    parser.add_argument("--feed", default="release.json", help="feed file name inside OUT")
    parser.add_argument("--feed-version", help="publish a release of this three-part version")
    parser.add_argument("--note", action="append", help="a release note (repeatable)")
    parser.add_argument("--no-release", action="store_true", help="publish a feed with no release")
    args = parser.parse_args()
    if args.revision is not None:
        publish_data(args.data, args.out, args.revision, args.min_app_version)
    if args.feed_version is not None or args.no_release:
        publish_feed(os.path.join(args.out, args.feed), None if args.no_release else args.feed_version, args.note)


if __name__ == "__main__":
    main()
