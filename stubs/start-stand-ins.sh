#!/usr/bin/env bash
# Starts the stand-ins on loopback in the background and waits until they answer:
#   WebApiStandIn    sign-in (token endpoint) and the web API, https://localhost:5443
#   SqlServerStandIn the BBIS SQL Server (TDS over SQLite files in stubs/.data), 127.0.0.1,14330
# Makes and trusts (as root) a self-signed localhost certificate when it is missing.
set -euo pipefail
cd "$(dirname "$0")"
data="$PWD/.data"
mkdir -p "$data"

if [ ! -f "$data/localhost.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$data/localhost.key" -out "$data/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$data/localhost.crt" /usr/local/share/ca-certificates/alloantibody-stand-in.crt; then
    cp "$data/localhost.crt" /usr/local/share/ca-certificates/alloantibody-stand-in.crt
    update-ca-certificates >/dev/null
fi
[ -f "$data/bbis.db" ] || sqlite3 "$data/bbis.db" < bbis.sql

dotnet build WebApiStandIn -o "$data/bin/WebApiStandIn" -v q -nologo
dotnet build SqlServerStandIn -o "$data/bin/SqlServerStandIn" -v q -nologo

pkill -f "/bin/(WebApiStandIn|SqlServerStandIn)/" || true
Kestrel__Certificates__Default__Path="$data/localhost.crt" Kestrel__Certificates__Default__KeyPath="$data/localhost.key" \
    nohup dotnet "$data/bin/WebApiStandIn/WebApiStandIn.dll" --urls https://localhost:5443 --DataDir "$data" \
    > "$data/WebApiStandIn.log" 2>&1 &
nohup dotnet "$data/bin/SqlServerStandIn/SqlServerStandIn.dll" 14330 "$data" > "$data/SqlServerStandIn.log" 2>&1 &

for _ in $(seq 60); do
    if curl -s -o /dev/null https://localhost:5443/api/QueryNames && (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; then
        echo "stand-ins ready"
        exit 0
    fi
    sleep 1
done
echo "stand-ins did not answer; see $data/*.log" >&2
exit 1
