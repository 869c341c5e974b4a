#!/bin/sh
# Builds the libvpxcpp stand-in (needs g++ and libvpx-dev) into the given output directory.
set -e
out="${1:?usage: build.sh <output directory>}"
mkdir -p "$out"
g++ -O2 -shared -fPIC -o "$out/libvpxcpp.dylib" "$(dirname "$0")"/*.cpp -lvpx
