#!/usr/bin/env bash
# The start on this Linux machine (root): runs the program as on its own machine, inside a private
# network namespace. A veth pair stands in for the active adapter, /etc/resolv.conf names dnsmasq
# on 127.0.0.2 (a stand-in for the domain's DNS server, answering www.example.test and
# host.corp.example) with the search suffix corp.example, and stubs/ (the netsh and ipconfig
# stand-ins) comes first on PATH. Nothing leaves the namespace.
# Usage: stubs/run-here.sh [command...]   the command runs inside (default: an interactive shell)
#        with the program running; then the program gets SIGINT (Ctrl+C) and stops.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")

if [ "${1:-}" != "--inside" ]; then
  if ! command -v dnsmasq >/dev/null || ! command -v dig >/dev/null; then
    apt-get update -qq && apt-get install -y -qq dnsmasq-base bind9-dnsutils >/dev/null
  fi
  dotnet build "$top/src" -nologo -v q -o "$top/src/bin/run-here" >/dev/null
  exec unshare -n -m "$0" --inside "$@"
fi
shift

work=$(mktemp -d)
ip link set lo up
ip addr add 127.0.0.2/32 dev lo
ip link add veth0 type veth peer name veth1
ip link set veth0 up
ip link set veth1 up
printf 'nameserver 127.0.0.2\nsearch corp.example\n' > "$work/resolv.conf"
mount --bind "$work/resolv.conf" /etc/resolv.conf

dnsmasq --no-resolv --no-hosts --bind-interfaces --listen-address=127.0.0.2 --user=root \
  --pid-file="$work/dnsmasq.pid" \
  --host-record=www.example.test,192.0.2.10 --host-record=host.corp.example,192.0.2.20
trap 'kill "$(cat "$work/dnsmasq.pid" 2>/dev/null)" 2>/dev/null || true' EXIT

mkdir "$work/data"
cp "$top/src/blocklist.txt" "$work/data/"
printf 'upstream=127.0.0.2\nfallback=127.0.0.3\nsafesearch=true\n' > "$work/data/settings.txt"
export PATH="$here:$PATH"

# Job control gives the program its own process group, so SIGINT reaches it as Ctrl+C would.
set -m
dotnet "$top/src/bin/run-here/DnsProxy.dll" "$work/data" &
pid=$!
for _ in $(seq 100); do
  dig +time=1 +tries=1 @127.0.0.1 www.example.test >/dev/null 2>&1 && break
  sleep 0.2
done

rc=0
"${@:-bash}" || rc=$?
kill -INT "$pid" 2>/dev/null || true
wait "$pid" || true
exit $rc
