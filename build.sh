#!/usr/bin/env bash
# ./build.sh test          installs what is missing, builds the stand-ins and the agent, runs the tests
# ./build.sh start [ARGS]  builds and starts the agent with the stand-ins; ARGS (say --background) go on to it
set -e
cd "$(dirname "$0")"
missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v xvfb-run >/dev/null || missing="$missing xvfb"
command -v gcc >/dev/null || missing="$missing gcc"
if [ -n "$missing" ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
for lib in setupapi kernel32; do
  gcc -shared -fPIC -o stubs/usbprint/lib$lib.so stubs/usbprint/usbprint.c
done
export LD_LIBRARY_PATH="$PWD/stubs/usbprint${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

case "$1" in
  test)
    # The tests open windows: they get a display of their own.
    xvfb-run -a dotnet test tests/ObroVia.Tests
    ;;
  start)
    shift
    dotnet build src -o bin/agent
    mkdir -p device
    export USBPRINT_DIR="$PWD/device" OBROVIA_LICENSE_URL="http://127.0.0.1:18090/api/license"
    python3 stubs/license_server.py 18090 &
    license=$!
    trap 'kill $license' EXIT
    if [ -n "$DISPLAY" ]; then
      mono bin/agent/ObroVia.exe "$@"
    else
      xvfb-run -a mono bin/agent/ObroVia.exe "$@"
    fi
    ;;
  *)
    echo "uso: $0 test | start [argumentos]" >&2
    exit 2
    ;;
esac
