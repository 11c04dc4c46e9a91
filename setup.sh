#!/usr/bin/env bash
# Installs what the build and the tests need on Debian: Mono (runs the net48 build and its tests),
# then makes, once, the certificate that the HttpListener stand-in serves TLS with (stubs/make-cert.sh).
set -euo pipefail
if ! command -v mono >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update
  apt-get install -y mono-complete ca-certificates openssl
fi
bash "$(dirname "$0")/stubs/make-cert.sh"
