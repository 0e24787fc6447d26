#!/usr/bin/env bash
# Prepares this Linux machine as the stand-in host (run as root, idempotent): a local CA and a server
# certificate for the portal and update hosts, trusted by the system and by Mono; both host names
# mapped to 127.0.0.1; the WebClient service key in Mono's registry, as on a Windows PC with WebDAV;
# the Windows DLLs' stand-in and the Windows programs' stand-ins, where every copy of the program finds them.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
tls=/var/lib/milenex-standin
mkdir -p "$tls"
if [ ! -f "$tls/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ElbeMex stand-in CA" \
    -keyout "$tls/ca.key" -out "$tls/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=immich-server.example" -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:immich-server.example,DNS:updates.example,DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$tls/ext.cnf"
  openssl x509 -req -in "$tls/server.csr" -CA "$tls/ca.pem" -CAkey "$tls/ca.key" -CAcreateserial -days 3650 \
    -extfile "$tls/ext.cnf" -out "$tls/server.pem" 2>/dev/null
fi
cp "$tls/ca.pem" /usr/local/share/ca-certificates/milenex-standin.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
for name in immich-server.example updates.example; do
  grep -q " $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
# HKLM of Mono's registry: one key folder with a values.xml, as Mono writes it.
key=/etc/mono/registry/LocalMachine/system/currentcontrolset/services/webclient
mkdir -p "$key"
[ -f "$key/values.xml" ] || printf '<values>\n<value name="Start" type="int">3</value>\n</values>\n' > "$key/values.xml"
# The DLLs belong to the host, as on Windows: Mono's own dllmap sends them to stubs/winapi.c.
gcc -shared -fPIC -O2 -o /usr/local/lib/libmilenexwin.so "$here/winapi.c"
for dll in kernel32 mpr shell32 user32; do
  grep -q "dll=\"$dll.dll\" target=\"/usr/local/lib/libmilenexwin.so\"" /etc/mono/config ||
    sed -i "s|</configuration>|\t<dllmap dll=\"$dll.dll\" target=\"/usr/local/lib/libmilenexwin.so\" />\n</configuration>|" /etc/mono/config
done
ln -sf "$here/explorer.exe" "$here/sc.exe" /usr/local/bin/
echo "stand-in host ready ($tls)"
