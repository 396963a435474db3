#!/bin/sh
# Builds the Credential Manager stand-in as libadvapi32.dll.so next to this script.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libadvapi32.dll.so advapi32.c
