#!/usr/bin/env bash
# Builds everything (the native stand-ins in stubs/ and the solution) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
# Mono: the code builds Windows paths (dir\file); this lets them name the same files.
export MONO_IOMAP=all
make -C stubs
dotnet build iPhoneTool.sln
dotnet test iPhoneTool.sln --no-build
