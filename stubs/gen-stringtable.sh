#!/usr/bin/env bash
# Writes stubs/StringTable.cs: one CachedTextN() per N that src/ calls, each returning its own name.
set -euo pipefail
cd "$(dirname "$0")/.."
{
  echo "// Placeholder for the hidden string table: every CachedTextN() returns its own name. Made by stubs/gen-stringtable.sh."
  echo "namespace App.Text;"
  echo
  echo "internal static class StringTable"
  echo "{"
  grep -rhoE 'StringTable\.CachedText[0-9]+\(' src | grep -oE '[0-9]+' | sort -un |
    while read -r n; do echo "    internal static string CachedText$n() => nameof(CachedText$n);"; done
  echo "}"
} > stubs/StringTable.cs
