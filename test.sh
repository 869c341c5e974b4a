#!/usr/bin/env bash
# Installs what the build needs, builds both libraries and the stand-ins, starts the stand-ins the
# tests need, runs every test and stops what it started.
set -uo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
WORK="$ROOT/.test"

packages="openssl iproute2 g++ libvpx-dev"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update && apt-get install -y $packages || exit 1
fi

sh stubs/libvpxcpp/build.sh stubs/libvpxcpp/bin || exit 1
dotnet build CommonClient.sln -c Release || exit 1

rm -rf "$WORK" && mkdir -p "$WORK"
status=0
dotnet test CommonClient.sln -c Release --no-build || status=1
exit $status
