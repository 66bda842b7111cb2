#!/usr/bin/env bash
# Starts the stand-ins that the tests and the example need (run as root; running it again works):
# the update service on https://updates.example (127.0.0.1:443) with a trusted certificate,
# the System.Management stand-in, and the CPU name in Mono's registry.
set -euo pipefail
cd "$(dirname "$0")"
run=$PWD/.run
mkdir -p "$run"

# A certificate authority, trusted system-wide (update-ca-certificates also feeds Mono's store, which
# takes one authority per name: each checkout names its own),
# and a certificate for updates.example signed by it.
if [ ! -f "$run/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AlveRen Updater test CA $(date +%s%N)" \
    -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial -days 3650 \
    -extfile <(printf 'subjectAltName=DNS:updates.example\nextendedKeyUsage=serverAuth') -out "$run/server.crt" 2>/dev/null
fi
cp "$run/ca.crt" /usr/local/share/ca-certificates/alveren-updater-test-ca.crt
update-ca-certificates >/dev/null 2>&1
grep -q "updates.example" /etc/hosts || echo "127.0.0.1 updates.example" >> /etc/hosts

# This machine's CPU name where Windows writes it at boot, in Mono's registry.
cpu_key=/etc/mono/registry/LocalMachine/hardware/description/system/centralprocessor/0
mkdir -p "$cpu_key"
cpu=$(lscpu | sed -n 's/^Model name: *//p' | head -n 1 | sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g')
printf '<values>\n<value name="ProcessorNameString"\ntype="string">%s</value>\n</values>\n' "$cpu" > "$cpu_key/values.xml"

# System.Management with the identity the library binds to; MONO_PATH puts it before Mono's copy.
sn -q -e /usr/lib/mono/gac/System.Management/4.0.0.0__b03f5f7f11d50a3a/System.Management.dll "$run/System.Management.pub"
mkdir -p System.Management/bin
mcs -nologo -target:library -delaysign+ -keyfile:"$run/System.Management.pub" \
  -out:System.Management/bin/System.Management.dll System.Management/System.Management.cs

# The update service over the sample data folder.
dotnet build -nologo -v q UpdateService >/dev/null
pkill -f "UpdateService.dll" && sleep 1 || true
setsid nohup dotnet UpdateService/bin/Debug/net10.0/UpdateService.dll --data "$PWD/data" --urls https://127.0.0.1:443 \
  --Kestrel:Certificates:Default:Path="$run/server.crt" --Kestrel:Certificates:Default:KeyPath="$run/server.key" \
  > "$run/service.log" 2>&1 < /dev/null &
for _ in $(seq 60); do
  curl -sf "https://updates.example/AppControl/App/GetData.asmx/getLastVersionBeta?appName=Demo&beta=False" >/dev/null && exit 0
  sleep 1
done
echo "the update service did not answer; see stubs/.run/service.log" >&2
exit 1
