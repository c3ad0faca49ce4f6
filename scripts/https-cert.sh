#!/usr/bin/env bash
# Makes the certificate that Mono's HttpListener serves the signing server's HTTPS on port 443 with,
# when it is missing (~/.config/.mono/httplistener/443.cer and 443.pvk).
set -euo pipefail
dir="$HOME/.config/.mono/httplistener"
if [ ! -f "$dir/443.cer" ] || [ ! -f "$dir/443.pvk" ]; then
  mkdir -p "$dir"
  (cd "$dir" && makecert -r -eku 1.3.6.1.5.5.7.3.1 -n "CN=localsigner.example" -sv 443.pvk 443.cer >/dev/null)
fi
