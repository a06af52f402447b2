#!/bin/bash
# Builds everything and runs all tests: starts the stand-ins from stubs/ first (as root).
set -e
cd "$(dirname "$0")"
bash stubs/iniciar.sh
dotnet build Projetos.sln
LANG=pt_BR.UTF-8 MONO_IOMAP=all xvfb-run -a dotnet test tests/Testes.csproj --no-build
