#!/usr/bin/env bash
# Starts TorleVan on this machine (Debian, no display, no network): installs the Debian packages it
# needs when missing, starts Xvfb when there is no DISPLAY, puts the stand-ins in place (stubs/bin
# first on PATH; the stand-in server of stubs/server for fileapp.example and the three AI hosts,
# behind a local CA that only this run trusts), then runs the program with the arguments given.
#   stubs/start.sh [folder…]      TORLEVAN_ASK_AI=1 turns Ask AI on; the stand-in's AI key is
#   TORLEVAN_STANDIN_AI_KEY (stand-in-key unless set).
set -euo pipefail
repo="$(cd "$(dirname "$0")/.." && pwd)"
state="${TORLEVAN_STANDIN_STATE:-/tmp/torlevan-standin}"   # the CA and the server's certificate, outside the repo
hosts="fileapp.example api.anthropic.com api.openai.com generativelanguage.googleapis.com"
export TORLEVAN_STANDIN_AI_KEY="${TORLEVAN_STANDIN_AI_KEY:-stand-in-key}" TORLEVAN_STANDIN_CERTS="$state"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

missing=()
for package in xvfb fonts-dejavu-core libice6 libsm6 libfontconfig1 openssl xdg-utils ca-certificates \
	xterm dbus gvfs gvfs-backends gvfs-fuse samba; do
	dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q 'ok installed' || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi

started=()
cleanup() { for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap cleanup EXIT

if [ -z "${DISPLAY:-}" ]; then
	export DISPLAY=:99
	if [ ! -e /tmp/.X99-lock ]; then
		Xvfb :99 -screen 0 1440x900x24 -nolisten tcp >/dev/null 2>&1 & started+=($!)
		for _ in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.1; done
	fi
fi

# A local CA, and the server's certificate for the four names signed by it.
if [ ! -s "$state/server.crt" ]; then
	mkdir -p "$state"
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TorleVan stand-in CA" \
		-keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
	openssl req -newkey rsa:2048 -nodes -subj "/CN=fileapp.example" -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
	printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$(printf 'DNS:%s,' $hosts | sed 's/,$//')" > "$state/server.ext"
	openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial -days 825 \
		-extfile "$state/server.ext" -out "$state/server.crt" 2>/dev/null
fi
# The system's CAs and this one, trusted by this run only.
cat /etc/ssl/certs/ca-certificates.crt "$state/ca.crt" > "$state/trust.pem"
export SSL_CERT_FILE="$state/trust.pem"

grep -q '# TorleVan stand-in' /etc/hosts || echo "127.0.0.1 $hosts # TorleVan stand-in" >> /etc/hosts

export PATH="$repo/stubs/bin:$PATH"

# A session bus, so gio can mount and eject (gvfsd starts from the bus).
if [ -z "${DBUS_SESSION_BUS_ADDRESS:-}" ]; then
	export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-$state/runtime}"
	mkdir -p "$XDG_RUNTIME_DIR" && chmod 700 "$XDG_RUNTIME_DIR"
	read -r DBUS_SESSION_BUS_ADDRESS bus_pid < <(dbus-daemon --session --fork --print-address=1 --print-pid=1 | paste -s -d ' ')
	export DBUS_SESSION_BUS_ADDRESS; started+=("$bus_pid")
fi

# A guest share on loopback for "Connect to server": smb://localhost/share.
if ! (exec 3<>/dev/tcp/127.0.0.1/445) 2>/dev/null; then
	mkdir -p "$state/share" "$state/samba"
	cat > "$state/smb.conf" <<CONF
[global]
interfaces = lo
bind interfaces only = yes
map to guest = Bad User
guest account = root
lock directory = $state/samba
state directory = $state/samba
cache directory = $state/samba
private dir = $state/samba
pid directory = $state/samba
[share]
path = $state/share
guest ok = yes
read only = no
CONF
	smbd --foreground --no-process-group -s "$state/smb.conf" >/dev/null 2>&1 & started+=($!)
fi

# The stand-in server, unless an earlier run's is still answering.
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
	dotnet build -v q -nologo "$repo/stubs/server/StandInServer.csproj" -o "$state/server"
	(cd "$repo/stubs/server" && exec dotnet "$state/server/StandInServer.dll") & started+=($!)
	for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
fi
echo "Stand-in server on 127.0.0.1:443; its AI key: $TORLEVAN_STANDIN_AI_KEY" >&2

dotnet run --project "$repo/001_TorleVanDesktop" -- "$@"
