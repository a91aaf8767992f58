#!/bin/sh
# Stand-in for WinRAR, which can't be had here. Carries out what UnRAR asks of it,
# `x ARCHIVE DEST -y`, by handing the archive to bsdtar (Debian's libarchive-tools),
# which reads RAR and zip archives: DEST is created when missing, existing files are
# overwritten.
if [ "$1" != x ] || [ $# -lt 3 ]; then
    echo "usage: $0 x ARCHIVE DEST -y" >&2
    exit 2
fi
mkdir -p "$3" && exec bsdtar -xf "$2" -C "$3"
