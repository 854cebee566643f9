#!/bin/sh
# Stands in for the SDK's command-line tool, which build-sdk.ps1 puts in place. Only
# "vfs dump SRC DEST" is here: a disc image (ISO 9660) is unpacked into DEST with bsdtar, and a
# package (LIVE, PIRS or "CON " magic) is placed in DEST as it is; the real package format is not
# rebuilt. As on Windows, backslashes in the paths are folder separators.
[ "$1 $2" = "vfs dump" ] && [ $# = 4 ] || { echo "usage: vfs dump SRC DEST" >&2; exit 2; }
src=$(printf %s "$3" | tr '\\' /)
dest=$(printf %s "$4" | tr '\\' /)
if [ "$(dd if="$src" bs=1 skip=32769 count=5 2>/dev/null)" = CD001 ]; then
    mkdir -p "$dest" && bsdtar -xf "$src" -C "$dest" && exec chmod -R u+w "$dest"
fi
case $(head -c 4 "$src" 2>/dev/null) in
LIVE|PIRS|"CON ") mkdir -p "$dest" && exec cp "$src" "$dest/" ;;
esac
echo "vfs dump: $src is neither a disc image nor a package" >&2
exit 1
