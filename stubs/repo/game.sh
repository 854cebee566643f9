#!/bin/sh
# Stands in for the game, which build.ps1 puts in place: it adds the folder it was started in and
# its arguments to game.log beside itself.
echo "$(pwd) $*" >> "$(dirname "$(readlink -f "$0")")/game.log"
