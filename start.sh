#!/bin/sh
# Builds the tool, lays the stand-in installation of stubs/Install.cs out anew under ./sample
# (ignored by git) and starts the tool on it from its output folder, where products.ini is.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
rm -rf sample && mkdir sample
mcs -out:sample/Install.exe stubs/Install.cs
mono sample/Install.exe sample
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/sample/registry" XDG_DATA_HOME="$PWD/sample/data"
cd src/bin/Debug/net48
exec mono SecurityTool.exe
