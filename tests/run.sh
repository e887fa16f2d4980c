#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono, as design.md says: from /, with
# MONO_IOMAP=all, under Xvfb.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$here/MELMENEX.slnx"
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
cd /
MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	"$here/build/tests/MELMENEX.Tests.dll" -noshadow -parallel none
