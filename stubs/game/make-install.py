#!/usr/bin/env python3
# Stand-in game install maker: writes <dir>/StarCitizen/LIVE (build manifest, a Data.p4k holding the
# zstd-compressed English strings, Bin64/StarCitizen.exe from build/) and, given a data folder, the
# matching mission-label pack mission-labels.json there, for a guide-data release.
# Usage: make-install.py <dir> [<data folder>]
import hashlib, json, os, shutil, struct, subprocess, sys, zlib

VERSION, CHANGELIST = "4.1.0-live.9650658", 9650658
STRINGS = [
    ("Frontend_Loading", "Loading"),
    ("mission_Delivery_Title_001", "Local Delivery"),
    ("mission_Bounty_Title_002", "Bounty Hunter: Low Risk Target"),
    ("mission_Delivery_Desc_001", "Pick up the package and deliver it before the timer runs out."),
]
LABELS = {"mission_Delivery_Title_001": ("[Cargo] ", None), "mission_Bounty_Title_002": ("[Combat] ", " (LRT)")}
ENTRY = b"Data/Localization/english/global.ini"


def p4k(ini):
    """One-entry ZIP whose entry is compressed with method 100 (zstd), as StockLocalization reads it."""
    packed = subprocess.run(["zstd", "-q", "-c"], input=ini, stdout=subprocess.PIPE, check=True).stdout
    fields = struct.pack("<HHHHHIII", 63, 0, 100, 0, 0x21, zlib.crc32(ini), len(packed), len(ini))
    local = b"PK\3\4" + fields + struct.pack("<HH", len(ENTRY), 0) + ENTRY + packed
    directory = b"PK\1\2" + struct.pack("<H", 63) + fields + struct.pack("<HHHHHII", len(ENTRY), 0, 0, 0, 0, 0, 0) + ENTRY
    end = b"PK\5\6" + struct.pack("<HHHHIIH", 0, 0, 1, 1, len(directory), len(local), 0)
    return local + directory + end


def main(folder, data=None):
    live = os.path.join(folder, "StarCitizen", "LIVE")
    os.makedirs(os.path.join(live, "Bin64"), exist_ok=True)
    ini = "".join("%s=%s\r\n" % pair for pair in STRINGS).encode()
    with open(os.path.join(live, "build_manifest.id"), "w") as f:
        json.dump({"Data": {"Version": VERSION, "RequestedP4ChangeNum": CHANGELIST}}, f)
    with open(os.path.join(live, "Data.p4k"), "wb") as f:
        f.write(p4k(ini))
    # A copy, not a link: the overlay checks the resolved executable path of the process.
    shutil.copy(os.path.join(os.path.dirname(os.path.abspath(__file__)), "build", "StarCitizen.exe"),
                os.path.join(live, "Bin64", "StarCitizen.exe"))
    if data:
        sha = lambda b: hashlib.sha256(b).hexdigest()
        values = dict(STRINGS)
        entries = [dict(key=key, expectedSha256=sha(values[key].encode()),
                        **{k: v for k, v in (("prefix", prefix), ("suffix", suffix)) if v})
                   for key, (prefix, suffix) in LABELS.items()]
        pack = {"schemaVersion": 1, "build": {"version": VERSION, "changelist": CHANGELIST,
                "language": "english", "stockSha256": sha(ini)}, "entries": entries}
        with open(os.path.join(data, "mission-labels.json"), "w") as f:
            json.dump(pack, f, indent=1)
    print(live)


if __name__ == "__main__":
    main(*sys.argv[1:3])
