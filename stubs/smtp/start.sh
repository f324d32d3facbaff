#!/usr/bin/env bash
# Starts the stand-in for the shop's SMTP mail server (Program.cs beside this file; these machines lack one).
# It makes a test certificate authority and a server certificate for localhost / 127.0.0.1 with openssl,
# installs the authority into the machine trust store (/usr/local/share/ca-certificates +
# update-ca-certificates, so the sidecar's MailKit trusts the server with no bypass in the code), builds
# the server, starts it in the background and prints its port and process id:
#   SMTP_PORT=<starttls port> SMTP_PID=<pid>
#
#   stubs/smtp/start.sh MAILDIR [--user NAME --password SECRET]
#
# Each received message lands in MAILDIR as .eml (with a .json envelope). Stop it with: kill <SMTP_PID>.
# Files it makes (certificates, build, log) go to $SMTP_STUB_STATE (default /tmp/allavia-smtp-stub).
# MailKit checks certificate revocation, so the server certificate names a revocation list (signed by the
# test authority, renewed at each start) at http://127.0.0.1:<crl port>/, which the server also serves;
# that port is chosen once per state folder.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
mail="${1:?usage: start.sh MAILDIR [server options]}"; shift
state="${SMTP_STUB_STATE:-/tmp/allavia-smtp-stub}"
mkdir -p "$state" "$mail"
state="$(cd "$state" && pwd)"
mail="$(cd "$mail" && pwd)"

if [ ! -f "$state/server.pfx" ] || [ ! -f "$state/crl-port" ] || [ ! -f "$state/ca.cnf" ]; then
  rm -rf "$state/ca"
  mkdir -p "$state/ca/new"
  : > "$state/ca/index.txt"
  echo 1000 > "$state/ca/serial"
  echo 1000 > "$state/ca/crlnumber"
  python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])' > "$state/crl-port"
  crlport="$(cat "$state/crl-port")"
  {
    echo "[ca]"
    echo "default_ca = test"
    echo "[test]"
    echo "database = $state/ca/index.txt"
    echo "new_certs_dir = $state/ca/new"
    echo "serial = $state/ca/serial"
    echo "crlnumber = $state/ca/crlnumber"
    echo "certificate = $state/ca.crt"
    echo "private_key = $state/ca.key"
    echo "default_md = sha256"
    echo "default_days = 30"
    echo "default_crl_days = 30"
    echo "policy = any"
    echo "copy_extensions = none"
    echo "[any]"
    echo "commonName = supplied"
    echo "[server]"
    echo "basicConstraints = CA:FALSE"
    echo "keyUsage = critical,digitalSignature,keyEncipherment"
    echo "extendedKeyUsage = serverAuth"
    echo "subjectAltName = DNS:localhost,IP:127.0.0.1"
    echo "crlDistributionPoints = URI:http://127.0.0.1:$crlport/"
  } > "$state/ca.cnf"
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=AllaVia SMTP stand-in test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  openssl ca -batch -config "$state/ca.cnf" -extensions server -in "$state/server.csr" -out "$state/server.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$state/server.key" -in "$state/server.crt" -out "$state/server.pfx"
fi
openssl ca -batch -config "$state/ca.cnf" -gencrl -out "$state/ca.crl.pem" 2>/dev/null
openssl crl -in "$state/ca.crl.pem" -outform DER -out "$state/ca.crl"
if ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/allavia-smtp-stub.crt; then
  cp "$state/ca.crt" /usr/local/share/ca-certificates/allavia-smtp-stub.crt
  update-ca-certificates >/dev/null 2>&1
fi

dotnet build "$here/AllaVia.SmtpStub.csproj" --artifacts-path "$state/build" -nologo -v q >"$state/build.log" 2>&1 \
  || { cat "$state/build.log" >&2; exit 1; }
dll="$(find "$state/build/bin" -name AllaVia.SmtpStub.dll | head -n1)"

log="$state/server-$$.log"
nohup dotnet "$dll" --dir "$mail" --cert "$state/server.pfx" --cert-password "" \
  --crl "$state/ca.crl" --crl-port "$(cat "$state/crl-port")" "$@" >"$log" 2>&1 &
pid=$!
for _ in $(seq 1 100); do
  grep -q "^mail folder" "$log" 2>/dev/null && break
  kill -0 "$pid" 2>/dev/null || { cat "$log" >&2; exit 1; }
  sleep 0.1
done
port="$(sed -n 's/^listening 127.0.0.1:\([0-9]*\) starttls$/\1/p' "$log")"
[ -n "$port" ] || { cat "$log" >&2; exit 1; }
echo "SMTP_PORT=$port SMTP_PID=$pid"
