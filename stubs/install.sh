#!/usr/bin/env bash
# Installs what building, running and testing need on a new Debian 12 machine (run as root), and
# trusts the mail stand-in's local certificate authority.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete xvfb xauth socat poppler-utils fonts-droid-fallback fonts-dejavu-core fonts-nanum \
    python3-aiosmtpd openssl ca-certificates imagemagick >/dev/null
bash "$(dirname "$0")/mail/setup.sh"
