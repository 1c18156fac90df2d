#!/bin/bash
# Stand-in for the SV2 device's LED tool: keeps each LED in $SV2_STATE/leds, one line a LED:
# "<led> color=<c> blink=<b> control=<s>" (color 2 is red, blink 0 solid).
# setled.sh -sc LED CONTROL | -i LED [-c COLOR] [-b BLINK], several in one call.
set -eu
leds=$SV2_STATE/leds
touch "$leds"
set_field() {
    local line
    line=$(grep "^$1 " "$leds" || echo "$1 color=0 blink=0 control=0")
    line=$(sed "s/ $2=[0-9]*/ $2=$3/" <<< "$line")
    { grep -v "^$1 " "$leds" || true; echo "$line"; } | sort > "$leds.new"
    mv "$leds.new" "$leds"
}
while [ $# -gt 0 ]; do
    case "$1" in
        -sc) set_field "$2" control "$3"; shift 3 ;;
        -i) led=$2; shift 2 ;;
        -c) set_field "$led" color "$2"; shift 2 ;;
        -b) set_field "$led" blink "$2"; shift 2 ;;
        *) echo "setled.sh: unknown option $1" >&2; exit 1 ;;
    esac
done
