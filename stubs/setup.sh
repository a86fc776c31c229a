#!/usr/bin/env bash
# Sets up the stand-ins CloudPrinter runs on here (root, idempotent):
# - mono, the CUPS print server and ghostscript from Debian;
# - printers are a device: CUPS queues whose device is a file, /var/tmp/printers/NAME.ps,
#   named as the sample departments' printers, Cashier the default;
# - the hosts the code names point at this machine (/etc/hosts), with a self-signed
#   certificate for them that stubs/CloudServer serves and mono trusts.
set -eu

if ! command -v mono >/dev/null || ! command -v cupsd >/dev/null || ! command -v ps2ascii >/dev/null \
    || ! dpkg -s mono-devel ca-certificates-mono >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-devel ca-certificates-mono cups ghostscript openssl >/dev/null
fi

grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
if pgrep -x cupsd >/dev/null; then kill -HUP "$(pgrep -x cupsd)"; else /usr/sbin/cupsd; fi
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
mkdir -p /var/tmp/printers && chmod 1777 /var/tmp/printers
for printer in Kitchen Bar Cashier Invoice; do
  lpadmin -p "$printer" -E -v "file:///var/tmp/printers/$printer.ps" -m drv:///sample.drv/generic.ppd
done
lpadmin -d Cashier

hosts="cloudprinter.vallalix.example report.vallalix.example posws.svc.zentatorweb.example"
grep -q 'cloudprinter.vallalix.example' /etc/hosts || echo "127.0.0.1 $hosts" >> /etc/hosts

crt=/usr/local/share/ca-certificates/cloudprinter-stub.crt
key=/etc/ssl/private/cloudprinter-stub.key
if [ ! -f "$crt" ] || [ ! -f "$key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$key" -out "$crt" \
    -subj /CN=cloudprinter.vallalix.example \
    -addext "subjectAltName=$(echo "$hosts" | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" 2>/dev/null
  update-ca-certificates >/dev/null
fi
echo "stubs/setup.sh: mono, CUPS queues ($(lpstat -e | tr '\n' ' ')), hosts and certificate ready"
