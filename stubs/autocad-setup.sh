#!/usr/bin/env bash
# Stand-in for AutoCAD's own setup, which can't be had here: registers one AutoCAD product and language in
# Mono's registry store at $MONO_REGISTRY_PATH as that setup leaves it, the key
# HKEY_LOCAL_MACHINE\Software\Autodesk\AutoCAD\<release>\<product key> with the string value ProductName and an
# empty Applications key. Key folders are in lower case and values.xml is in the form that Mono writes.
#   stubs/autocad-setup.sh R18.0 ACAD-8001:409 "AutoCAD 2010"
set -euo pipefail
if [ $# -ne 3 ]; then
  echo "usage: $0 <release> <product key> <product name>" >&2
  exit 2
fi
key="${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the registry folder}/LocalMachine/software/autodesk/autocad/${1,,}/${2,,}"
name=${3//&/'&amp;'}
name=${name//</'&lt;'}
name=${name//>/'&gt;'}
mkdir -p "$key/applications"
printf '<values>\n<value name="ProductName"\ntype="string">%s</value>\n</values>\n' "$name" > "$key/values.xml"
