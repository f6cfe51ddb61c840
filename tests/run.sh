#!/usr/bin/env bash
# Builds everything and runs every test, with Xvfb for the WinForms parts.
set -eu
cd "$(dirname "$0")/.."
xvfb-run -a dotnet test AlraTix.sln
