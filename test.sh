#!/usr/bin/env bash
# Builds the libraries, the tests, the examples and the SQL Server stand-in, starts the stand-in
# with the schema, runs every test under Xvfb and Mono, then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export SQL_PORT=${SQL_PORT:-14330} SQL_LOGIN=${SQL_LOGIN:-sa} SQL_PASSWORD=${SQL_PASSWORD:-Senha#123}
export SQL_DATABASE=${SQL_DATABASE:-SERVICEPACK} SQL_EMPTY_DATABASE=${SQL_EMPTY_DATABASE:-LXTESTE}
export SQL_DATASOURCE=${SQL_DATASOURCE:-127.0.0.1,$SQL_PORT}

dotnet build ServicePack.slnx
dotnet build stubs/SqlServer
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port "$SQL_PORT" --login "$SQL_LOGIN" --password "$SQL_PASSWORD" \
    --database "$SQL_DATABASE" --script Beltaro.NewServicePack.Classes/sql/ServicePack.sql --database "$SQL_EMPTY_DATABASE" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$SQL_PORT) 2>/dev/null && break; kill -0 $server; sleep 0.2; done

xvfb-run -a dotnet test ServicePack.slnx --no-build
