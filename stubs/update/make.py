#!/usr/bin/env python3
"""Stand-in for the maker's update server (setting update_url): builds, from packages.json, the
package files under files/ (text placeholders; zips hold the named members) and the lists
{kind}-{windows|linux}.json with each entry's url, sha256 and hash (MD5) computed from its file.
Existing files under files/ are kept, so a tampered file keeps its tampering. Serve with

  python3 stubs/update/make.py && python3 -m http.server PORT --bind 127.0.0.1 --directory stubs/update

and set "update_url": "http://127.0.0.1:PORT/" in settings.json.
"""
import hashlib, json, os, zipfile

here = os.path.dirname(os.path.abspath(__file__))
os.makedirs(os.path.join(here, "files"), exist_ok=True)
catalog = json.load(open(os.path.join(here, "packages.json"), encoding="utf-8"))
for name, entries in catalog.items():
    if name == "_":
        continue
    listed = []
    for e in entries:
        e = dict(e)
        path = os.path.join(here, "files", e.pop("file"))
        members = e.pop("zip", None)
        if not os.path.exists(path):
            if members:
                with zipfile.ZipFile(path, "w") as z:
                    for m in members:
                        z.writestr(m, "placeholder for %s %s\n" % (m, e["ver"]))
            else:
                open(path, "w").write("placeholder for %s %s\n" % (os.path.basename(path), e["ver"]))
        data = open(path, "rb").read()
        e.update(url="files/" + os.path.basename(path), sha256=hashlib.sha256(data).hexdigest(), hash=hashlib.md5(data).hexdigest())
        listed.append(e)
    with open(os.path.join(here, name + ".json"), "w", encoding="utf-8") as f:
        json.dump(listed, f, ensure_ascii=False, indent=1)
    print("%s.json: %d entries" % (name, len(listed)))
