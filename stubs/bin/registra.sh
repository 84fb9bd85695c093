#!/bin/sh
# Sostituto dei programmi di Windows che il Totem avvia (shutdown.exe, osk.exe, msra.exe): scrive la richiesta,
# con data, nome e argomenti, nel file $STUBS_REGISTRO (predefinito /tmp/dorlatec-stubs.txt).
echo "$(date '+%F %T') $(basename "$0") $*" >> "${STUBS_REGISTRO:-/tmp/dorlatec-stubs.txt}"
