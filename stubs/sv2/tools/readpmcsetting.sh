#!/bin/bash
# Stand-in for the SV2 device's PMC settings reader: prints $SV2_STATE/pmc.
cat "$SV2_STATE/pmc"
