#!/bin/sh
# Stand-in for NX's JT translator (pvtrans' run_ugtopv), which turns an NX part into a JT file.
# Called as: run_ugtopv.bat "<part file>" -noupdate -config="<config>" -force_output_dir="<dir>" -honour_structure
# It writes <dir>/<part name without extension>.jt, a text file naming the part file it was made
# from, the config file, and the objects of the part (the part file is the NX stand-in's XML: one
# line per element, with its id and name when it has them). It exits 1 when the part file or the
# output folder is missing.

part=
config=
outdir=
for arg in "$@"
do
    case "$arg" in
        -config=*) config=${arg#-config=} ;;
        -force_output_dir=*) outdir=${arg#-force_output_dir=} ;;
        -*) ;;
        *) part=$arg ;;
    esac
done

if [ -z "$part" ] || [ ! -f "$part" ]
then
    echo "run_ugtopv: there is no part file \"$part\"" >&2
    exit 1
fi

if [ -z "$outdir" ]
then
    outdir=$(dirname "$part")
fi

if [ ! -d "$outdir" ]
then
    echo "run_ugtopv: there is no output folder \"$outdir\"" >&2
    exit 1
fi

name=$(basename "$part")
jt="$outdir/${name%.*}.jt"
{
    echo "JT file made by the JT translator stand-in"
    echo "part: $part"
    echo "config: $config"
    echo "objects:"
    # Each start tag on its own line, then its element name, id and name.
    sed 's/</\n</g' "$part" | sed -n 's/^<\([A-Za-z][A-Za-z0-9_.]*\)\([^>]*\)>.*/\1 \2/p' | while read -r element rest
    do
        id=$(printf '%s\n' " $rest" | sed -n 's/.*[[:space:]]id="\([^"]*\)".*/ id=\1/p')
        objectname=$(printf '%s\n' " $rest" | sed -n 's/.*[[:space:]]name="\([^"]*\)".*/ name=\1/p')
        echo "  $element$id$objectname"
    done
} > "$jt"
