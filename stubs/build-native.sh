#!/usr/bin/env bash
# Builds the native stand-ins in stubs/native into stubs/native/bin, from where the projects
# that call them copy them beside their assemblies.
set -e
cd "$(dirname "$0")/native"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libws2_32.so ws2_32.c
gcc -shared -fPIC -O2 -Wall -o bin/libheif.so heif.c $(pkg-config --cflags --libs libheif)
for name in CBSProductClient usExp wscrashcli; do
	gcc -shared -fPIC -O2 -Wall -o bin/lib$name.so productclient.c
done
