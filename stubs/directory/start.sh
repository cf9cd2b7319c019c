#!/bin/bash
# Stands in for Active Directory: OpenLDAP's slapd serving the domain sc.test (NetBIOS SC) from seed.ldif on ldap://127.0.0.1:3890,
# with Debian's schemas core, cosine, inetorgperson, nis and msuser. Installs slapd/ldap-utils/openssl if absent, builds a private config and
# database under $SC_DIRECTORY_DIR (default /tmp/sc-directory), starts slapd and exits once it answers. Does nothing if it already answers.
# It serves StartTLS with a self-signed certificate for 127.0.0.1 that the machine trusts as a domain machine trusts its domain's CA
# (added to the system CA bundle, which libldap reads).
# The directory's administrator (the tests change the directory as it): cn=admin,dc=sc,dc=test / Admin#2024.
set -e
URL=ldap://127.0.0.1:3890
HERE=$(cd "$(dirname "$0")" && pwd)
DIR=${SC_DIRECTORY_DIR:-/tmp/sc-directory}
answers() { ldapwhoami -x -ZZ -H "$URL" -D cn=admin,dc=sc,dc=test -w 'Admin#2024' >/dev/null 2>&1; }

if [ ! -x /usr/sbin/slapd ] || ! command -v ldapsearch >/dev/null || ! command -v openssl >/dev/null; then
  echo "slapd slapd/no_configuration boolean true" | debconf-set-selections
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq slapd ldap-utils openssl >/dev/null \
    || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq slapd ldap-utils openssl >/dev/null; }
fi
answers && exit 0

if [ -f "$DIR/slapd.pid" ] && kill -0 "$(cat "$DIR/slapd.pid")" 2>/dev/null; then
  kill "$(cat "$DIR/slapd.pid")"; sleep 1
fi
rm -rf "$DIR"
mkdir -p "$DIR/db"

(umask 077 && openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -keyout "$DIR/slapd.key" -out "$DIR/slapd.crt" 2>/dev/null)
install -m 644 "$DIR/slapd.crt" /usr/local/share/ca-certificates/sc-directory.crt
update-ca-certificates >/dev/null 2>&1

# AD matches these names case-insensitively and finds objects by objectGUID; msuser.schema gives them no equality rule.
sed -e "/NAME 'sAMAccountName'/a\\	EQUALITY caseIgnoreMatch" \
    -e "/NAME 'userPrincipalName'/a\\	EQUALITY caseIgnoreMatch" \
    -e "/NAME 'objectGUID'/a\\	EQUALITY octetStringMatch" \
    /etc/ldap/schema/msuser.schema > "$DIR/msuser.schema"

cat > "$DIR/slapd.conf" <<EOF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
include $DIR/msuser.schema
pidfile $DIR/slapd.pid
argsfile $DIR/slapd.args
TLSCertificateFile $DIR/slapd.crt
TLSCertificateKeyFile $DIR/slapd.key
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=sc,dc=test"
rootdn "cn=admin,dc=sc,dc=test"
rootpw Admin#2024
directory $DIR/db
maxsize 104857600
index objectClass,sAMAccountName,userPrincipalName,objectGUID eq
access to dn.base="" by * read
access to dn.base="cn=Subschema" by * read
access to attrs=userPassword by self =xw by anonymous auth by * none
access to attrs=entry,objectClass,sAMAccountName,userPrincipalName by * read
access to * by users read by * none
EOF

slapadd -f "$DIR/slapd.conf" -l "$HERE/seed.ldif" >/dev/null
slapd -f "$DIR/slapd.conf" -h "$URL"
for i in $(seq 50); do
  answers && exit 0
  sleep 0.2
done
echo "slapd did not answer on $URL" >&2
exit 1
