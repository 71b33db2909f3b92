"""Stands in for the release's builder script (usr/share/timeLink/nx2/make_game.py in the builder AppImage).

It speaks the launcher's line protocol (MakeGameProtocol.cs) on stdout and builds a game folder as
GameFolder.cs reads it, from a small made-up game file format instead of a real game dump:

  A game file (.nup) is text header lines, then the bytes of the files it names, one after the other:
      NUP1
      program <16 hex digits>
      version <update number>
      file <name> <size> <sha256>     (one line per file, in the order of the bytes)
      end
  The folder form: <exefs>/program.txt holds the same header lines, <romfs>/<name> each file.
  A built game folder keeps its files in that form (romfs/, exefs/), which --update reads again.

timeLink supports program 0400486024DEC000 at update 131072 (2.0.0). A check (--check) answers one line:
@@check ok, @@check bad (another version, or fewer bytes than the header names), or @@error (not a game
file). A build reads and verifies every file, translates, compiles and puts the folder together, printing
@@stage/@@progress/@@plan/@@file/@@eta, then @@done <folder> and exit 0; a missing or damaged file ends in
"@@error the dump is incomplete: ..." and exit 1. MAKE_GAME_STUB_DELAY sets the seconds spent per file and
step (0.05 by default), so a build can be watched.
"""
import argparse, hashlib, os, shutil, stat, sys, tempfile, time

PROGRAM, UPDATE, BUILD = "0400486024DEC000", 131072, "2.0.0"
HERE = os.path.dirname(os.path.abspath(__file__))
DELAY = float(os.environ.get("MAKE_GAME_STUB_DELAY", "0.05"))


class Stop(Exception):
    """Ends the run with this @@error line."""


def say(line):
    print(line, flush=True)


def header(lines):
    """The header's program, update and files [(name, size, sha256)], from its lines."""
    lines = [l.strip() for l in lines]
    if not lines or lines[0] != "NUP1" or "end" not in lines:
        raise Stop("this is not a game file timeLink reads")
    program, update, files = None, None, []
    for l in lines[1:lines.index("end")]:
        f = l.split(" ")
        if f[0] == "program" and len(f) == 2:
            program = f[1]
        elif f[0] == "version" and len(f) == 2 and f[1].isdigit():
            update = int(f[1])
        elif f[0] == "file" and len(f) == 4 and f[2].isdigit() and ".." not in f[1].split("/"):
            files.append((f[1], int(f[2]), f[3]))
        else:
            raise Stop("this is not a game file timeLink reads: " + l)
    if program is None or update is None or not files:
        raise Stop("this is not a game file timeLink reads")
    return program, update, files


class Source:
    """The game files: a .nup, or a romfs and an exefs folder."""

    def __init__(self, a):
        if a.update:
            a.romfs, a.exefs = os.path.join(a.update, "romfs"), os.path.join(a.update, "exefs")
        self.nup = a.nup
        try:
            if a.nup:
                with open(a.nup, "rb") as f:
                    raw = []
                    while (not raw or raw[-1].strip() != b"end") and len(raw) < 100000:
                        line = f.readline(4096)
                        if not line:
                            break
                        raw.append(line)
                    self.start = f.tell()
                self.size = os.path.getsize(a.nup)
                text = [l.decode("utf-8", "replace") for l in raw]
            else:
                self.romfs = a.romfs
                with open(os.path.join(a.exefs, "program.txt"), encoding="utf-8", errors="replace") as f:
                    text = f.readlines()
        except OSError as e:
            raise Stop("the game files could not be read: %s" % e)
        self.program, self.update, self.files = header(text)
        self.digest = hashlib.sha256("".join(text).encode()).hexdigest()

    def missing(self):
        """What is short of what the header names, or None."""
        if self.nup:
            want = self.start + sum(s for _, s, _ in self.files)
            return None if self.size >= want else "%d of %d bytes are there" % (self.size, want)
        gone = [n for n, s, _ in self.files if not os.path.isfile(os.path.join(self.romfs, n))
                or os.path.getsize(os.path.join(self.romfs, n)) != s]
        return "%d of %d files are missing or cut short" % (len(gone), len(self.files)) if gone else None

    def read(self):
        """Each file's name and bytes, checked against the header."""
        at = self.start if self.nup else 0
        for name, size, sha in self.files:
            try:
                if self.nup:
                    with open(self.nup, "rb") as f:
                        f.seek(at)
                        data = f.read(size)
                    at += size
                else:
                    with open(os.path.join(self.romfs, name), "rb") as f:
                        data = f.read()
            except OSError:
                data = b""
            if len(data) != size or hashlib.sha256(data).hexdigest() != sha:
                raise Stop("the dump is incomplete: %s is damaged or missing" % name)
            yield name, data


def supported(src):
    if (src.program, src.update) != (PROGRAM, UPDATE):
        raise Stop("timeLink supports build %s (program %s, update v%d); these files are program %s, update v%d"
                   % (BUILD, PROGRAM, UPDATE, src.program, src.update))


def check(a):
    src = Source(a)
    try:
        supported(src)
    except Stop as e:
        say("@@check bad %s" % e)
        return 1
    short = src.missing()
    if short:
        say("@@check bad the dump is incomplete: %s" % short)
        return 1
    say("@@check ok program %s, update v%d (%s), %d files" % (src.program, src.update, BUILD, len(src.files)))
    return 0


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def steps(items):
    """The items one at a time, with @@progress after each."""
    for i, item in enumerate(items, 1):
        time.sleep(DELAY)
        yield item
        say("@@progress %.3f" % (i / len(items)))


def build(a):
    with open(os.path.join(HERE, "version.txt"), encoding="utf-8") as f:
        tag = f.read().strip()
    src = Source(a)
    supported(src)
    out = os.path.abspath(a.out)
    work = os.path.abspath(a.work) if a.work else tempfile.mkdtemp(prefix="make_game-")
    os.makedirs(work, exist_ok=True)
    names = [n for n, _, _ in src.files]
    say("building program %s update v%d with %d workers and %s GB" % (src.program, src.update, a.jobs, a.memory or "any"))

    say("@@stage read Read your game files")
    read = os.path.join(work, "read")
    done = os.path.join(work, "read.done")
    if os.path.isfile(done) and open(done).read() == src.digest and not a.update:
        say("the game was read from this .nup before")
    else:
        for name, data in steps(list(src.read())):
            write(os.path.join(read, name), data)
        write(done, src.digest.encode())

    say("@@stage lift Translate the game to PC code")
    lifted = os.path.join(work, "lift")
    done = os.path.join(work, "lift.done")
    if os.path.isfile(done) and open(done).read() == src.digest + tag:
        say("the game was translated with these tools before")
    else:
        for name in steps(names):
            data = open(os.path.join(read, name), "rb").read()
            code = "// %s, %d bytes, translated by make_game.py %s\nconst char sum[] = \"%s\";\n" % (
                name, len(data), tag, hashlib.sha256(data).hexdigest())
            write(os.path.join(lifted, name + ".c"), code.encode())
        write(done, (src.digest + tag).encode())

    say("@@stage compile Compile")
    objs = os.path.join(work, "obj")
    plan = []
    for name in names:
        want = hashlib.sha256(open(os.path.join(lifted, name + ".c"), "rb").read()).hexdigest()
        obj = os.path.join(objs, name + ".o")
        if not os.path.isfile(obj) or open(obj).read() != want:
            plan.append((name, want, "again" if os.path.isfile(obj) else "new"))
    say("@@plan %d %d" % (len(plan), len(names)))
    began = time.monotonic()
    for i, (name, want, kind) in enumerate(steps(plan), 1):
        t = time.monotonic()
        write(os.path.join(objs, name + ".o"), want.encode())
        say("@@file %s %.3f %s" % (name, time.monotonic() - t + DELAY, kind))
        say("@@eta %.1f" % ((time.monotonic() - began) / i * (len(plan) - i)))

    say("@@stage finish Put the game together")
    exe = os.path.join(out, "bin", "timeLink")
    os.makedirs(os.path.dirname(exe), exist_ok=True)
    shutil.copyfile(os.path.join(HERE, "game.sh"), exe)
    os.chmod(exe, os.stat(exe).st_mode | stat.S_IXUSR | stat.S_IXGRP | stat.S_IXOTH)
    if not a.update:
        for name in steps(names):
            write(os.path.join(out, "romfs", name), open(os.path.join(read, name), "rb").read())
        write(os.path.join(out, "exefs", "program.txt"), "".join(
            ["NUP1\n", "program %s\n" % src.program, "version %d\n" % src.update]
            + ["file %s %d %s\n" % f for f in src.files] + ["end\n"]).encode())
    write(os.path.join(out, "timeLink_version.txt"), ("version=%s\n" % tag).encode())
    write(os.path.join(out, "language.txt"), ("%s\n" % (a.language or "en")).encode())

    if not a.no_shaders:
        say("@@stage shaders Prepare the shaders")
        cache = hashlib.sha256()
        for name in steps(names):
            cache.update(open(os.path.join(objs, name + ".o"), "rb").read())
        write(os.path.join(out, "shaders", "cache.bin"), cache.digest())
    if not a.work:
        shutil.rmtree(work, ignore_errors=True)
    say("@@done %s" % out)
    return 0


def main():
    p = argparse.ArgumentParser(description="Builds the game folder from the game files (a stand-in).")
    p.add_argument("--nup"); p.add_argument("--romfs"); p.add_argument("--exefs"); p.add_argument("--update")
    p.add_argument("--check", action="store_true")
    p.add_argument("--out"); p.add_argument("--work"); p.add_argument("--language")
    p.add_argument("--jobs", type=int, default=os.cpu_count() or 1); p.add_argument("--memory", type=int)
    p.add_argument("--no-shaders", action="store_true")
    p.add_argument("--dlss", action="store_true"); p.add_argument("--ngx-sdk")
    p.add_argument("--fsr", action="store_true"); p.add_argument("--ffx-sdk")
    p.add_argument("--launcher")
    a = p.parse_args()
    if not (a.nup or a.update or (a.romfs and a.exefs)) or not (a.check or a.out):
        p.error("give --nup, --romfs and --exefs, or --update; and --check or --out")
    if a.dlss:
        print("[warn] DLSS: this stand-in builder has no NVIDIA SDK to download, so it builds without DLSS", file=sys.stderr)
    try:
        return check(a) if a.check else build(a)
    except Stop as e:
        say("@@error %s" % e)
    except MemoryError:
        say("@@error the build ran out of memory")
    except OSError as e:
        say("@@error %s" % e)
    return 1


if __name__ == "__main__":
    sys.exit(main())
