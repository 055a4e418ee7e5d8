#!/usr/bin/env bash
# Starts the MongoDB and ClickHouse stand-ins on the ports of src/appsettings.json, then the silo.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Telvalor.Techno.sln -nologo -v q -clp:ErrorsOnly
dotnet stubs/MongoStandIn/bin/Debug/net10.0/MongoStandIn.dll 27017 &
mongo=$!
dotnet stubs/ClickHouseStandIn/bin/Debug/net10.0/ClickHouseStandIn.dll 8123 &
clickhouse=$!
trap 'kill $mongo $clickhouse 2>/dev/null' EXIT
for port in 27017 8123; do
    until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
dotnet src/bin/Debug/net10.0/Telvalor.Techno.dll
