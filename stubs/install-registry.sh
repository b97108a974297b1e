#!/usr/bin/env bash
# Stand-in for the Windows installer's registry entries: writes them into Mono's registry files
# (HKLM and HKCR under $MONO_REGISTRY_PATH, HKCU under $HOME/.mono/registry) for the parts built
# in bin/. It can be run again; each run writes the same values afresh.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bin="$root/bin"
machine="${MONO_REGISTRY_PATH:-/usr/share/.mono/registry}"
user="$HOME/.mono/registry"

escape() { printf '%s' "$1" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g' -e 's/"/\&quot;/g'; }

# key HIVE KEY NAME=TYPE:VALUE ...: one key's values.xml (Mono keeps key names in lower case).
key() {
    local dir
    dir="$1/$(printf '%s' "$2" | tr '\\' '/' | tr '[:upper:]' '[:lower:]')"
    shift 2
    mkdir -p "$dir"
    {
        echo "<values>"
        for pair in "$@"; do
            local name="${pair%%=*}" rest="${pair#*=}"
            printf '<value name="%s"\ntype="%s">%s</value>\n' "$name" "${rest%%:*}" "$(escape "${rest#*:}")"
        done
        echo "</values>"
    } > "$dir/values.xml"
}

key "$machine/LocalMachine" "SOFTWARE\\Renvotor\\ElroZo\\Core" "Location=string:$bin" "ShowExit=int:1" "ShowIcon=int:1"

for addin in Weave Authority Pathway Proclaim Trim; do
    name=$(printf '%s' "$addin" | tr '[:upper:]' '[:lower:]')
    key "$machine/LocalMachine" "SOFTWARE\\Renvotor\\ElroZo\\Addins\\$name" "ID=string:elrozo.addin.$name" \
        "NAME=string:$name" "VERSION=string:1.0" "LOCATION=string:$bin/ElroZo.Addin.$addin.dll"
done

# Content Manager's install folder: the stand-in SDK.
key "$machine/LocalMachine" "SOFTWARE\\Micro Focus\\Content Manager\\MSISettings" "INSTALLDIR=string:$bin/ContentManager"

# The user's browser: the Weave page stand-in.
key "$user/CurrentUser" "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.htm\\UserChoice" "ProgID=string:WeaveBrowserHTML"
key "$machine/ClassesRoot" "WeaveBrowserHTML\\shell\\open\\command" "=string:\"$bin/WeaveBrowser.exe\" \"%1\""
