#!/usr/bin/env bash
# Part of the diary stand-in: acts as the phone and opens the newest QR link that the stand-in
# issued, which confirms that login. A second argument "expire" instead expires every access token.
set -euo pipefail
address=${GALDAVIO_MESH_ADDRESS:-127.0.0.1:8443}
ca=${SSL_CERT_FILE:-mesh-stub-ca.pem}
fetch() { curl -fsS --cacert "$ca" --connect-to "::$address" "$@"; }
if [[ "${1:-}" == expire ]]; then
    fetch -X POST https://school.mos.ru/stub/expire
else
    fetch "$(fetch https://login.mos.ru/stub/last-link)" >/dev/null && echo "QR login confirmed"
fi
