#!/bin/bash
# Directory and DNS for the configuration server: Debian's slapd stands in for the domain
# controller (a small directory with the attributes the code reads), dnsmasq answers DNS on
# 127.0.0.1. Idempotent; runs as root with no stdin.
set -euo pipefail
cd "$(dirname "$0")/directory"
export DEBIAN_FRONTEND=noninteractive
ADMINPW=secret
if ! command -v slapd >/dev/null || ! command -v dnsmasq >/dev/null || ! command -v ldapadd >/dev/null; then
  debconf-set-selections <<SEL
slapd slapd/domain string landetro.local
slapd shared/organization string landetro
slapd slapd/password1 password $ADMINPW
slapd slapd/password2 password $ADMINPW
slapd slapd/no_configuration boolean false
slapd slapd/purge_database boolean true
slapd slapd/move_old_database boolean true
SEL
  apt-get install -y -q slapd ldap-utils dnsmasq
fi

# slapd on 127.0.0.1:389 (and the local socket for configuration)
if ! ldapsearch -x -H ldap://127.0.0.1 -b "" -s base namingContexts >/dev/null 2>&1; then
  mkdir -p /var/run/slapd && chown openldap:openldap /var/run/slapd 2>/dev/null || true
  slapd -h "ldap://127.0.0.1:389/ ldapi:///" -u openldap -g openldap -F /etc/ldap/slapd.d
  for i in $(seq 1 30); do
    ldapsearch -x -H ldap://127.0.0.1 -b "" -s base >/dev/null 2>&1 && break; sleep 1
  done
fi
# schema for the directory attributes OpenLDAP lacks, the second partition, then the entries
ldapsearch -Q -Y EXTERNAL -H ldapi:/// -b cn=schema,cn=config "(cn=*adcompat)" dn | grep -q "^dn:" \
  || ldapadd -Q -Y EXTERNAL -H ldapi:/// -f adcompat.ldif
install -d -o openldap -g openldap /var/lib/ldap-partition
ldapsearch -Q -Y EXTERNAL -H ldapi:/// -b cn=config "(olcSuffix=DC=LANDETRODomain)" dn | grep -q "^dn:" \
  || ldapadd -Q -Y EXTERNAL -H ldapi:/// -f partition.ldif
ldapadd -c -x -H ldap://127.0.0.1 -D cn=admin,dc=landetro,dc=local -w $ADMINPW -f seed.ldif >/dev/null 2>&1 || true
ldapadd -c -x -H ldap://127.0.0.1 -D cn=admin,DC=LANDETRODomain -w $ADMINPW -f seed-partition.ldif >/dev/null 2>&1 || true
ldapsearch -x -H ldap://127.0.0.1 -b dc=landetro,dc=local "(sAMAccountName=jsmith)" dn | grep -q "^dn:"

# dnsmasq on 127.0.0.1:53 with the MX the DNS test asks for; no upstream servers
if ! pgrep -f "dnsmasq --conf-file=.*setup/directory/dnsmasq.conf" >/dev/null; then
  dnsmasq --conf-file="$PWD/dnsmasq.conf"
fi
echo "directory: slapd on 127.0.0.1:389, dnsmasq on 127.0.0.1:53"
