"""Stands in for a player's game dump: writes sample game files in make_game.py's made-up format.

Usage: python3 samples.py [folder]   writes good.nup (supported and whole), bad.nup (the same game cut short:
an incomplete dump), other.nup (another update of the game) and folders/romfs + folders/exefs (good.nup as
two folders).
"""
import hashlib, os, random, sys

out = sys.argv[1] if len(sys.argv) > 1 else "."
rng = random.Random(2)
files = [("data/scene_%02d.bin" % i, rng.randbytes(rng.randint(512, 4096))) for i in range(24)]


def header(version):
    return ("NUP1\nprogram 0400486024DEC000\nversion %d\n" % version
            + "".join("file %s %d %s\n" % (n, len(d), hashlib.sha256(d).hexdigest()) for n, d in files) + "end\n")


def nup(name, version, cut=0):
    data = header(version).encode() + b"".join(d for _, d in files)
    with open(os.path.join(out, name), "wb") as f:
        f.write(data[:len(data) - cut])


os.makedirs(out, exist_ok=True)
nup("good.nup", 131072)
nup("bad.nup", 131072, cut=3000)
nup("other.nup", 65536)
for n, d in files:
    os.makedirs(os.path.dirname(os.path.join(out, "folders", "romfs", n)), exist_ok=True)
    with open(os.path.join(out, "folders", "romfs", n), "wb") as f:
        f.write(d)
os.makedirs(os.path.join(out, "folders", "exefs"), exist_ok=True)
with open(os.path.join(out, "folders", "exefs", "program.txt"), "w") as f:
    f.write(header(131072))
print(os.path.abspath(out))
