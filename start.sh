#!/usr/bin/env bash
# Starts LiveProtect on the current DISPLAY: bash start.sh <login> <appName> (as root, after a build).
set -e
cd "$(dirname "$0")"
bash db/up.sh
MONO_IOMAP=all exec mono bin/LiveProtect.exe "$@"
