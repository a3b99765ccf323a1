#!/usr/bin/env bash
# Builds the installer and runs it against the local stand-ins; exits with the installer's code.
. "$(dirname "$0")/prepare.sh"
cd "$tmp/work" && AA_SETUP_URL=$url/latest.zip mono "$root/bin/Setup/Setup.exe"
