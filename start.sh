#!/usr/bin/env bash
# Starts the Azure stand-in on https://localhost:5443 and the engine against PostgreSQL (after .ci/setup); Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")"
export Kestrel__Certificates__Default__Path="$PWD/.standin/localhost.crt" Kestrel__Certificates__Default__KeyPath="$PWD/.standin/localhost.key"
dotnet build stubs/AzureStandIn -v q -nologo && dotnet build src -v q -nologo
dotnet stubs/AzureStandIn/bin/Debug/net10.0/AzureStandIn.dll --urls https://localhost:5443 &
trap 'kill $!' EXIT
dotnet src/bin/Debug/net10.0/WorkerEngine.dll
