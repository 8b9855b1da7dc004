#!/bin/sh
# Stand-in for the installers of the site server and of the remote-management tool: seeds the
# registry values they write on a real machine in DIR/registry (start the service with
# MONO_REGISTRY_PATH=DIR/registry), makes the site's inbox under DIR/site by its literal name and
# points installDir at the stand-in nw.exe beside this script.
# Usage: stubs/setup.sh DIR [ignoreTls] [debugMode] [LoggingLevel]
set -e
mkdir -p "$1"
dir=$(realpath "$1")
stubs=$(dirname "$(realpath "$0")")
mkdir -p "$dir/registry" "$dir/site/inboxes\\WOLMGR.box\\Partners"
set="Microsoft.Win32.Registry.SetValue"
tool='@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Open Source\MeshCommander\Setup"'
level=""
[ -n "$4" ] && level="$set(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Open Source\\MeshCommander\", \"LoggingLevel\", $4);"
MONO_REGISTRY_PATH="$dir/registry" csharp -e "
$set(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\SMS\\Setup\", \"Installation Directory\", \"$dir/site\");
$set($tool, \"installDir\", \"$stubs\");
$set($tool, \"ignoreTls\", ${2:-0});
$set($tool, \"debugMode\", ${3:-0});
$level"
