#!/usr/bin/env bash
# Starts the example host: builds it with its plug-ins, sets the settings that point the plug-ins
# at the service stand-in, starts the stand-in when nothing listens on 127.0.0.1:443, puts the
# browser stand-in on PATH and runs the host under Mono (under Xvfb when there is no display).
# Arguments go to the host, which hands them to the plug-ins.
set -e
cd "$(dirname "$0")"
dotnet build ExampleHost/ExampleHost.csproj
source stubs/standin.env
if [ -f stubs/ServiceStandIn/ServiceStandIn.csproj ] && ! timeout 1 bash -c '</dev/tcp/127.0.0.1/443' 2>/dev/null; then
  dotnet run --project stubs/ServiceStandIn &
fi
export PATH="$PWD/stubs/browser:$PATH"
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
  exec mono ExampleHost/bin/Debug/net48/ExampleHost.exe "$@"
else
  exec xvfb-run -a mono ExampleHost/bin/Debug/net48/ExampleHost.exe "$@"
fi
