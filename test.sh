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

# Stand-ins on free loopback ports, HTTPS on a self-signed certificate for localhost and 127.0.0.1
# (and the API stand-in's address in the direct-link namespace below)
direct_net=10.201.0
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:$direct_net.1" \
    -keyout "$WORK/key.pem" -out "$WORK/cert.pem" 2>/dev/null || exit 1
pids=()
netns=remotesupport-direct-$$
trap 'kill "${pids[@]}" 2>/dev/null; wait; ip netns del "$netns" 2>/dev/null' EXIT
trap 'exit 1' INT TERM
start() # log name, then the stand-in's dll and arguments; waits for its "Listening on" line into $listening
{
    local log="$WORK/$1.log"
    shift
    ${in_netns:-} dotnet "$@" >"$log" 2>&1 &
    pids+=($!)
    for _ in $(seq 300); do
        listening=$(sed -n 's/^Listening on //p' "$log")
        [ -n "$listening" ] && return 0
        sleep 0.1
    done
    cat "$log"
    return 1
}
start api stubs/Api/bin/Release/net10.0/ApiStandIn.dll --cert "$WORK/cert.pem" --key "$WORK/key.pem" --version 9.9.9.9 || exit 1
export REMOTESUPPORT_API_URL=$listening REMOTESUPPORT_DOWNLOADS_HOST=${listening#https://}
start time stubs/TimeServer/bin/Release/net10.0/TimeServer.dll --ahead-ms 5000 || exit 1
export REMOTESUPPORT_TIME_SERVER=$listening SSL_CERT_FILE="$WORK/cert.pem"

# The relay on a free loopback port; the reconnect test starts its own relay from REMOTESUPPORT_TEST_RELAY_DLL
export REMOTESUPPORT_TEST_KEY_FILE="$WORK/key.pem"
export REMOTESUPPORT_TEST_RELAY_DLL="$ROOT/stubs/Relay/bin/Release/net10.0/Relay.dll"
export REMOTESUPPORT_TEST_RELAY_HOST=localhost
export REMOTESUPPORT_TEST_RELAY_PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet "$REMOTESUPPORT_TEST_RELAY_DLL" "$REMOTESUPPORT_TEST_RELAY_PORT" "$SSL_CERT_FILE" "$REMOTESUPPORT_TEST_KEY_FILE" >"$WORK/relay.log" 2>&1 &
pids+=($!)
for _ in $(seq 50); do grep -q listening "$WORK/relay.log" && break; sleep 0.2; done
grep -q listening "$WORK/relay.log" || { cat "$WORK/relay.log"; exit 1; }

status=0
dotnet test CommonClient.sln -c Release --no-build --filter "Category!=Direct" || status=1

# Direct-link tests (DirectConnection takes the first non-loopback interface): inside a network namespace
# of their own, whose veth pair has both ends in it with two addresses of one subnet, and with an API
# stand-in of its own there (it tells the public address); nothing leaves the namespace.
ip netns add "$netns" || exit 1
ip -n "$netns" link add direct0 type veth peer name direct1 || exit 1
ip -n "$netns" addr add "$direct_net.1/24" dev direct0 && ip -n "$netns" addr add "$direct_net.2/24" dev direct1 || exit 1
for link in lo direct0 direct1; do
    ip -n "$netns" link set "$link" up || exit 1
done
in_netns="ip netns exec $netns" start api-direct stubs/Api/bin/Release/net10.0/ApiStandIn.dll \
    --cert "$WORK/cert.pem" --key "$WORK/key.pem" --address "$direct_net.1" || exit 1
REMOTESUPPORT_API_URL=$listening ip netns exec "$netns" \
    dotnet test tests/CommonClientMac.Tests -c Release --no-build --filter Category=Direct || status=1
exit $status
