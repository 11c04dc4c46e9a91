#!/usr/bin/env bash
# Installs what the build and the tests need on Debian: Mono (runs the net48 build and its tests).
set -euo pipefail
if ! command -v mono >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update
  apt-get install -y mono-complete
fi
