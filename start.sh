#!/usr/bin/env bash
# Starts the account server stand-in (HTTPS on localhost:5443, its certificate trusted for .NET)
# and then SoundManager against it. The program prints the URL of each window it opens.
set -euo pipefail
cd "$(dirname "$0")"
dotnet dev-certs https >/dev/null 2>&1 || true
dotnet dev-certs https --trust >/dev/null 2>&1 || true
dotnet build SoundManager.slnx -v q -nologo
dotnet run --no-build --project stubs/AccountServer &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
SOUNDMANAGER_API_ROOT=${SOUNDMANAGER_API_ROOT:-localhost:5443} dotnet run --no-build --project 002_SoundManager
