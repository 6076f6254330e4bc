#!/bin/bash
# Stand-in for SQL Server and its Kerberos login: runs COMMAND ARGS... with a throw-away Kerberos realm (KDC on
# loopback, a ticket for the client) and the SQL Server stand-in on 127.0.0.1:1433, then tears both down.
# Usage: stubs/SqlServer/with-sqlserver.sh COMMAND ARGS...   The stand-in's log: $SQLSERVER_LOG.
set -u
here=$(cd "$(dirname "$0")" && pwd)
exe=$here/bin/Debug/SqlServer.exe
log=${SQLSERVER_LOG:-/tmp/sqlserver-standin.log}
realm=STANDIN.TEST
[ $# -gt 0 ] || { echo "usage: $0 COMMAND ARGS..." >&2; exit 2; }
[ -f "$exe" ] || { echo "$0: $exe is missing: build stubs/SqlServer/SqlServer.csproj first" >&2; exit 2; }
command -v kadmin.local >/dev/null || { echo "$0: kadmin.local is missing: apt-get install krb5-kdc krb5-admin-server krb5-user" >&2; exit 2; }
if (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
	echo "$0: port 1433 is already in use" >&2
	exit 2
fi

tmp=$(mktemp -d /tmp/with-sqlserver.XXXXXX)
kdc_pid= sql_pid=
cleanup()
{
	[ -n "$sql_pid" ] && kill "$sql_pid" 2>/dev/null && wait "$sql_pid" 2>/dev/null
	[ -n "$kdc_pid" ] && kill "$kdc_pid" 2>/dev/null && wait "$kdc_pid" 2>/dev/null
	rm -rf "$tmp"
}
trap cleanup EXIT
trap 'exit 130' INT TERM

port=20088
while (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do
	port=$((port + 1))
done

cat > "$tmp/krb5.conf" <<EOF
[libdefaults]
	default_realm = $realm
	dns_lookup_kdc = false
	dns_lookup_realm = false
	rdns = false
	dns_canonicalize_hostname = false
	udp_preference_limit = 1
[realms]
	$realm = {
		kdc = 127.0.0.1:$port
	}
[domain_realm]
	localhost = $realm
EOF
cat > "$tmp/kdc.conf" <<EOF
[kdcdefaults]
	kdc_listen = 127.0.0.1:$port
	kdc_tcp_listen = 127.0.0.1:$port
[realms]
	$realm = {
		database_name = $tmp/principal
		key_stash_file = $tmp/stash
		acl_file = $tmp/kadm5.acl
	}
[logging]
	kdc = FILE:$tmp/kdc.log
EOF
export KRB5_CONFIG=$tmp/krb5.conf KRB5_KDC_PROFILE=$tmp/kdc.conf KRB5CCNAME=FILE:$tmp/ccache
(
	set -e
	kdb5_util create -r $realm -s -P "standin-$$"
	for principal in client MSSQLSvc/localhost; do
		kadmin.local -r $realm -q "addprinc -randkey $principal"
	done
	kadmin.local -r $realm -q "ktadd -k $tmp/client.keytab client"
) > "$tmp/setup.log" 2>&1 || { cat "$tmp/setup.log" >&2; exit 2; }

krb5kdc -n -r $realm > "$tmp/kdc.out" 2>&1 &
kdc_pid=$!
for i in $(seq 50); do
	kinit -f -k -t "$tmp/client.keytab" client@$realm 2>/dev/null && break
	sleep 0.2
done
klist -s || { echo "$0: no Kerberos ticket" >&2; cat "$tmp/kdc.log" "$tmp/kdc.out" >&2; exit 2; }

MONO_IOMAP=all mono "$exe" --seed "$here/seed.sql" > "$log" 2>&1 &
sql_pid=$!
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do
	kill -0 "$sql_pid" 2>/dev/null || { echo "$0: the SQL Server stand-in did not start:" >&2; cat "$log" >&2; exit 2; }
	sleep 0.2
done

"$@"
exit $?
