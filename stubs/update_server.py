#!/usr/bin/env python3
"""Stand-in for the UO Elratra shard's update server (the real one is not public).

Publishes RELEASE_DIR/client and RELEASE_DIR/gamedata from their files as the launcher reads them:
manifest.json, client.zip and gamedata.zip, client-files.json and gamedata-files.json (patch manifests)
and objects/<sha256>. Serves on 127.0.0.1 only; a GET with one "Range: bytes=a-b" gets 206 and those bytes.
Usage: python3 stubs/update_server.py RELEASE_DIR [--port 8765] [--version 1.0.0]
       [--game-data-version 1.0.0] [--archives-only] [--block-size 65536]"""
import argparse, hashlib, http.server, io, json, os, re, stat, zipfile


def publish(folder, version, block_size, objects_url, routes):
    """Adds the folder's archive, patch manifest and objects to routes; returns the two published names."""
    part, files, archive = os.path.basename(folder), [], io.BytesIO()
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as zip_file:
        for root, _, names in sorted(os.walk(folder)):
            for name in sorted(names):
                full = os.path.join(root, name)
                path = os.path.relpath(full, folder).replace(os.sep, "/")
                data = open(full, "rb").read()
                zip_file.write(full, path)
                sha256 = hashlib.sha256(data).hexdigest()
                routes["/objects/" + sha256] = data
                files.append({"path": path, "since": version, "size": len(data), "sha256": sha256,
                              "blocks": [hashlib.sha256(data[i:i + block_size]).hexdigest()[:32]
                                         for i in range(0, len(data), block_size)],
                              "exec": bool(os.stat(full).st_mode & stat.S_IXUSR) or path.endswith(".exe")})
    routes[f"/{part}.zip"] = archive.getvalue()
    routes[f"/{part}-files.json"] = json.dumps({"objectsUrl": objects_url, "blockSize": block_size,
                                                "encoding": "identity", "files": files}, indent=1).encode()
    return f"{part}.zip", f"{part}-files.json"


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("release_dir")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--version", default="1.0.0")
    parser.add_argument("--game-data-version", default="1.0.0")
    parser.add_argument("--archives-only", action="store_true")
    parser.add_argument("--block-size", type=int, default=65536)
    args = parser.parse_args()
    base, routes, manifest = f"http://127.0.0.1:{args.port}/", {}, {}
    for part, key, version in (("client", "client", args.version), ("gamedata", "gameData", args.game_data_version)):
        archive, files = publish(os.path.join(args.release_dir, part), version, args.block_size, base + "objects/", routes)
        manifest.update({key + "ArchiveUrl": base + archive, key + "ArchiveSha256": hashlib.sha256(routes["/" + archive]).hexdigest(),
                         key + "FilesUrl": "" if args.archives_only else base + files,
                         key + "FilesSha256": hashlib.sha256(routes["/" + files]).hexdigest()})
    manifest.update({"version": args.version, "gameDataVersion": args.game_data_version, "clientExecutable": "ClassicUO.exe",
                     "loginHost": "127.0.0.1", "loginPort": 2593, "identity": {}})
    routes["/manifest.json"] = json.dumps(manifest, indent=2).encode()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            data = routes.get(self.path)
            if data is None:
                return self.send_error(404)
            match = re.fullmatch(r"bytes=(\d+)-(\d+)", self.headers.get("Range", ""))
            if match:
                first, last = int(match[1]), min(int(match[2]), len(data) - 1)
                self.send_response(206)
                self.send_header("Content-Range", f"bytes {first}-{last}/{len(data)}")
                data = data[first:last + 1]
            else:
                self.send_response(200)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_request(self, code="-", size="-"):
            print(f"{self.command} {self.path} {self.headers.get('Range') or 'whole'} -> {code}", flush=True)

    print(f"Serving {args.release_dir} as version {args.version} (game data {args.game_data_version}) on {base}", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
