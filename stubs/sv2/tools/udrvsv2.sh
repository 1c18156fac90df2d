#!/bin/bash
# Stand-in for the SV2 device's driver reload: notes it in $SV2_STATE/events.
echo "udrvsv2.sh driver reload" >> "$SV2_STATE/events"
