#!/usr/bin/env python3
"""Recomputes the Compile Remove block of src/BetterArmory.csproj: builds with every src file, drops the files
the compiler reports errors in, and repeats until the rest builds. Run from the repo root after stand-ins or
mends land; the block should only shrink."""
import re, subprocess, sys

CSPROJ = "src/BetterArmory.csproj"
BEGIN = "  <!-- Files that do not compile yet. This list only shrinks. -->\n"

def write(removed):
    text = open(CSPROJ).read()
    head, rest = text.split(BEGIN)
    tail = rest[rest.index("</ItemGroup>\n") + len("</ItemGroup>\n"):]
    lines = "".join(f'    <Compile Remove="{f}" />\n' for f in sorted(removed))
    open(CSPROJ, "w").write(head + BEGIN + "  <ItemGroup>\n" + lines + "  </ItemGroup>\n" + tail)

removed = set()
write(removed)
while True:
    out = subprocess.run(["dotnet", "build", CSPROJ, "-nologo", "-clp:NoSummary"], capture_output=True, text=True).stdout
    bad = set()
    for m in re.finditer(r"/src/([^\s(]+\.cs)\(\d+,\d+\): error", out):
        bad.add(m.group(1))
    if not bad:
        if "error" in out and "Build succeeded" not in out:
            sys.exit(out[-3000:])
        break
    removed |= bad
    print(f"{len(bad)} more files out ({len(removed)} in all)", flush=True)
    write(removed)
print(f"{len(removed)} files out of the build")
