#!/usr/bin/env bash
# Makes generic-cmyk.bin, the tables GenericCmykBuilder loads. Run by hand; the build does not.
# Needs Debian's icc-profiles-free (FOGRA39L.ti3, the FOGRA39 CMYK->Lab measurements) and argyll.
set -euo pipefail
out=$(cd "$(dirname "$0")" && pwd)/generic-cmyk.bin
work=$(mktemp -d)
cd "$work"
cp /usr/share/color/icc/FOGRA39L.ti3 .
colprof -qm -D "Generic CMYK" FOGRA39L
# CMP1, the white point (wtpt) as three little-endian doubles, then the A2B0 and B2A0 tag bodies
# (mft2), each after its 32-bit little-endian length.
python3 - FOGRA39L.icc "$out" <<'PY'
import struct, sys
icc = open(sys.argv[1], 'rb').read()
tags = {}
for i in range(struct.unpack('>I', icc[128:132])[0]):
    sig, off, size = struct.unpack('>4sII', icc[132 + 12 * i:144 + 12 * i])
    tags[sig] = icc[off:off + size]
white = [v / 65536 for v in struct.unpack('>3i', tags[b'wtpt'][8:20])]
out = b'CMP1' + struct.pack('<3d', *white)
for sig in (b'A2B0', b'B2A0'):
    out += struct.pack('<i', len(tags[sig])) + tags[sig]
open(sys.argv[2], 'wb').write(out)
PY
rm -r "$work"
