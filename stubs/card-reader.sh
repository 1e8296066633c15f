#!/usr/bin/env bash
# Stand-in for the card reader, a device that can't be had here. Usage: stubs/card-reader.sh PORT
# Makes a virtual serial port at the path PORT with socat and, for each line `NUMBER [TYPE]` on
# standard input (a decimal card number up to 4294967295, a type code that defaults to 2), writes one
# 9-byte frame: 0x02, length 0x09, TYPE, NUMBER as 4 bytes big-endian, a fixed 0x00, 0x03.
# When standard input ends, the port goes away, as an unplugged reader does.
set -e
port=${1:?usage: card-reader.sh PORT}
while read -r number type; do
    [ -n "$number" ] || continue
    printf "$(printf '\\x%02x' 2 9 "${type:-2}" $((number >> 24 & 255)) $((number >> 16 & 255)) \
        $((number >> 8 & 255)) $((number & 255)) 0 3)"
done | socat -u STDIN "pty,raw,echo=0,link=$port"
