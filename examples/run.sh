#!/usr/bin/env bash
# Runs the relay example: installs and builds what it needs, makes a self-signed certificate for
# localhost and 127.0.0.1 (as test.sh makes it), starts the relay stand-in on a free loopback port,
# runs the example against it and stops the relay.
set -uo pipefail
cd "$(dirname "$0")/.."
WORK=$(mktemp -d)

packages="openssl g++ libvpx-dev"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update && apt-get install -y $packages || exit 1
fi

sh stubs/libvpxcpp/build.sh stubs/libvpxcpp/bin || exit 1
for project in stubs/Relay/Relay.csproj examples/RelayExample/RelayExample.csproj; do
    dotnet build "$project" -c Release >"$WORK/build.log" 2>&1 || { cat "$WORK/build.log"; exit 1; }
done

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$WORK/key.pem" -out "$WORK/cert.pem" 2>/dev/null || exit 1
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/Relay/bin/Release/net10.0/Relay.dll "$port" "$WORK/cert.pem" "$WORK/key.pem" >"$WORK/relay.log" 2>&1 &
relay=$!
trap 'kill $relay 2>/dev/null; wait; rm -rf "$WORK"' EXIT
for _ in $(seq 50); do grep -q listening "$WORK/relay.log" && break; sleep 0.2; done
grep -q listening "$WORK/relay.log" || { cat "$WORK/relay.log"; exit 1; }

# The example runs from its build folder, where the texts (langs/) and the native libvpxcpp lie
cd examples/RelayExample/bin/Release/net10.0
SSL_CERT_FILE="$WORK/cert.pem" dotnet RelayExample.dll localhost "$port" example-room
