#!/usr/bin/env bash
# Makes this machine stand in for workshop.example: a self-signed certificate for the stub server in
# stubs/server, trusted by Mono (the system store, which cert-sync copies) and by chromium (NSS), and
# a hosts entry that points workshop.example at this machine. Run as root; safe to run again.
set -e
cd "$(dirname "$0")/server"
if [ ! -f workshop.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=workshop.example -addext subjectAltName=DNS:workshop.example \
    -keyout workshop.key -out workshop.crt 2>/dev/null
  openssl pkcs12 -export -in workshop.crt -inkey workshop.key -out workshop.pfx -passout pass:
fi
cp workshop.crt /usr/local/share/ca-certificates/workshop-example.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
mkdir -p "$HOME/.pki/nssdb"
[ -f "$HOME/.pki/nssdb/cert9.db" ] || certutil -d "sql:$HOME/.pki/nssdb" -N --empty-password
certutil -d "sql:$HOME/.pki/nssdb" -D -n workshop.example 2>/dev/null || true
certutil -d "sql:$HOME/.pki/nssdb" -A -t C,, -n workshop.example -i workshop.crt
sed -i -e '$a\' /etc/hosts
grep -q ' workshop\.example$' /etc/hosts || echo '127.0.0.1 workshop.example' >> /etc/hosts
