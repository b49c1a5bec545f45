#!/bin/bash
# Stand-in for Windows PowerShell and its International module, which do not exist here. It runs
# the setup's language-list script only as far as its effect: it decodes -EncodedCommand (base64
# of UTF-16LE), reads $tip='…', and tells the install body from the removal body by the calls the
# script makes. The user's language list is the file languages.txt in the working directory, one
# language tag and its input tips a line. Install adds the tip under uz-Latn-UZ; removal takes it
# out and drops a language left without tips. The list is printed; an unknown script exits 1.
while [ $# -gt 0 ] && [ "$1" != -EncodedCommand ]; do shift; done
script=$(printf '%s' "$2" | base64 -d 2>/dev/null | iconv -f UTF-16LE -t UTF-8 | tr -d '\r')
tip=$(printf '%s\n' "$script" | sed -n "s/^\$tip='\([^']*\)'$/\1/p" | head -n 1)
list=languages.txt
[ -f "$list" ] || echo "en-US 0409:00000409" > "$list"
if [ -n "$tip" ] && [[ $script == *'InputMethodTips.Add($tip)'* ]]; then
    awk -v tip="$tip" '$1 == "uz-Latn-UZ" { found = 1; for (i = 2; i <= NF; ++i) if ($i == tip) has = 1; if (!has) $0 = $0 " " tip }
        { print } END { if (!found) print "uz-Latn-UZ " tip }' "$list" > "$list.new"
elif [ -n "$tip" ] && [[ $script == *'InputMethodTips.Remove($tip)'* ]]; then
    awk -v tip="$tip" '{ line = $1; for (i = 2; i <= NF; ++i) if ($i != tip) line = line " " $i; if (line != $1) print line }' "$list" > "$list.new"
else
    echo "Unknown language-list script" >&2
    exit 1
fi
mv "$list.new" "$list" && cat "$list"
