#!/usr/bin/env bash
# Builds everything, then runs each test class in a test host of its own under Xvfb: Mono's X11
# driver can crash a process that has run many WinForms UI threads one after another.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build MoistureLinkNeo.slnx -v q -nologo || exit 1
rc=0
for c in $(grep -ho '^ *public class [A-Za-z]*Tests\b' tests/*.cs | awk '{print $3}' | sort -u); do
    xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/Tests.csproj --no-build --blame-hang-timeout 5m \
        --filter "FullyQualifiedName~MoistureLinkNeo.Tests.$c." || rc=1
done
exit $rc
