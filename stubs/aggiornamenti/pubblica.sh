#!/usr/bin/env bash
# Sostituto del canale di pubblicazione dell'autore: pubblica la versione X.Y.Z di DorlaTec nella cartella indicata,
# come la servirebbe il server: totem/<canale>/ con il Setup (sostituto, da Setup.cs), versione.json con dimensione
# e sha256 veri, versione.json.sig firmato con chiave-privata.pem (ECDSA P-256 su SHA-256, DER in Base64).
# Uso: pubblica.sh X.Y.Z CARTELLA [CANALE]
set -euo pipefail
versione=$1; canale=${3:-stabile}
qui=$(cd "$(dirname "$0")" && pwd)
dest="$2/totem/$canale"
mkdir -p "$dest"
rm -f "$dest"/Setup-DorlaTec-*.exe
setup="Setup-DorlaTec-$versione.exe"
mcs -nologo -out:"$dest/$setup" "$qui/Setup.cs"
cat > "$dest/versione.json" <<FINE
{"prodotto":"DorlaTec","versione":"$versione","dimensione":$(stat -c %s "$dest/$setup"),"pubblicato":"$(date -u +%FT%TZ)","file":"$setup","sha256":"$(sha256sum "$dest/$setup" | cut -d' ' -f1)"}
FINE
openssl dgst -sha256 -sign "$qui/chiave-privata.pem" "$dest/versione.json" | base64 -w0 > "$dest/versione.json.sig"
echo "Pubblicata $versione in $dest"
