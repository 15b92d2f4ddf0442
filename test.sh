#!/usr/bin/env bash
# The one test command: installs what is missing, starts the test servers on 127.0.0.1,
# builds the solution, runs every test, stops the servers and ends with "N passed, N failed".
# Run as root on Debian, from the checkout: bash test.sh [extra dotnet test arguments]
#
# What the tests are told (set here, read by tests/CaptainsDeck.Tests/Remote):
#   CD_TEST_SSH_PORT      OpenSSH sshd (SFTP, exec, ProxyJump through itself)
#   CD_TEST_SSH_USER      the login, by key only
#   CD_TEST_SSH_KEY       the private key (OpenSSH format, no passphrase), made at test time
#   CD_TEST_FTP_PORT      pyftpdlib, plain FTP      } user CD_TEST_FTP_USER, password CD_TEST_FTP_PASS,
#   CD_TEST_FTPS_PORT     pyftpdlib, explicit TLS   } both serving one folder
#   CD_TEST_S3_PORT       moto_server with signatures checked; CD_TEST_S3_KEY / CD_TEST_S3_SECRET
#   CD_TEST_WEBDAV_PORT   rclone serve webdav; CD_TEST_WEBDAV_USER / CD_TEST_WEBDAV_PASS
#   CD_TEST_SWIFT_PORT    stubs/swift_server.py; CD_TEST_SWIFT_USER (account:user) / CD_TEST_SWIFT_KEY
#   CD_TEST_LICENSE_URL   stubs/licence_server.py, which refuses every key
#   SSL_CERT_FILE         the system bundle plus the FTPS server's self-signed certificate
set -u
cd "$(dirname "$0")" || exit 1
export DEBIAN_FRONTEND=noninteractive DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# --- install what is missing (one apt-get update, only when something is) ---
PKGS=()
[ -x /usr/sbin/sshd ] || PKGS+=(openssh-server)
/usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null || PKGS+=(python3-pyftpdlib)
/usr/bin/python3 -c 'import OpenSSL' 2>/dev/null || PKGS+=(python3-openssl)
for t in rclone:rclone git:git openssl:openssl; do
    command -v "${t%%:*}" >/dev/null || PKGS+=("${t#*:}")
done
if [ ${#PKGS[@]} -gt 0 ]; then
    echo "installing: ${PKGS[*]}"
    apt-get update -qq && apt-get install -y -qq "${PKGS[@]}" >/dev/null || { echo "apt-get install failed"; exit 1; }
fi
# moto_server comes with the machine's Python; it is started below through that Python.
python3 -c 'import moto.server, boto3' 2>/dev/null || pip install -q 'moto[server]' || { echo "moto[server] could not be installed"; exit 1; }
command -v dotnet >/dev/null || { echo "dotnet is not installed"; exit 1; }

# --- servers ---
T=$(mktemp -d /tmp/cd-test.XXXXXX)
PIDS=()
stop() {
    for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null; done
    wait 2>/dev/null
    rm -rf "$T"
}
trap stop EXIT
trap 'exit 130' INT TERM

start() {   # start NAME PORT COMMAND...: runs it in the background, logging to $T/NAME.log
    local name=$1 port=$2; shift 2
    # A server still up from another run would answer in place of this one, with other passwords.
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "port $port is taken: is another test.sh running?"; exit 1; fi
    "$@" >"$T/$name.log" 2>&1 </dev/null &
    PIDS+=($!)
    WAIT+=("$name:$port")
}
WAIT=()

export CD_TEST_SSH_PORT=2222 CD_TEST_FTP_PORT=2121 CD_TEST_FTPS_PORT=2122 CD_TEST_S3_PORT=9000
export CD_TEST_WEBDAV_PORT=8081 CD_TEST_SWIFT_PORT=8082
LICENSE_PORT=8083
export CD_TEST_LICENSE_URL="http://127.0.0.1:$LICENSE_PORT/v1/licenses/"

# sshd: root logs in with a key made now; sshd is picky about key modes, so 600 everywhere.
mkdir -p /run/sshd "$T/ssh" "$T/ftp" "$T/dav"
chmod 700 "$T/ssh"
ssh-keygen -q -t ed25519 -N '' -f "$T/ssh/host_key"
ssh-keygen -q -t ed25519 -N '' -f "$T/ssh/user_key"
cp "$T/ssh/user_key.pub" "$T/ssh/authorized_keys"
chmod 600 "$T/ssh/"*
cat >"$T/ssh/sshd_config" <<EOF
Port $CD_TEST_SSH_PORT
ListenAddress 127.0.0.1
HostKey $T/ssh/host_key
PidFile $T/ssh/sshd.pid
AuthorizedKeysFile $T/ssh/authorized_keys
PermitRootLogin prohibit-password
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
AllowTcpForwarding yes
Subsystem sftp internal-sftp
EOF
export CD_TEST_SSH_USER=root CD_TEST_SSH_KEY="$T/ssh/user_key"
start sshd $CD_TEST_SSH_PORT /usr/sbin/sshd -D -e -f "$T/ssh/sshd_config"

# FTP and FTPS on one folder; the certificate is trusted through SSL_CERT_FILE, so checks stay on.
export CD_TEST_FTP_USER=deck CD_TEST_FTP_PASS=ftp-$RANDOM$RANDOM
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 \
    -addext subjectAltName=IP:127.0.0.1,DNS:localhost -keyout "$T/ftps.key" -out "$T/ftps.pem" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$T/ftps.pem" >"$T/trust.pem" 2>/dev/null || cp "$T/ftps.pem" "$T/trust.pem"
export SSL_CERT_FILE="$T/trust.pem"
start ftp $CD_TEST_FTP_PORT /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p $CD_TEST_FTP_PORT -w -d "$T/ftp" \
    -u $CD_TEST_FTP_USER -P $CD_TEST_FTP_PASS
start ftps $CD_TEST_FTPS_PORT /usr/bin/python3 -c '
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer
port, folder, user, password, cert, key = sys.argv[1:]
auth = DummyAuthorizer()
auth.add_user(user, password, folder, perm="elradfmwMT")
TLS_FTPHandler.authorizer, TLS_FTPHandler.certfile, TLS_FTPHandler.keyfile = auth, cert, key
TLS_FTPHandler.tls_control_required = TLS_FTPHandler.tls_data_required = True
FTPServer(("127.0.0.1", int(port)), TLS_FTPHandler).serve_forever()' \
    $CD_TEST_FTPS_PORT "$T/ftp" $CD_TEST_FTP_USER $CD_TEST_FTP_PASS "$T/ftps.pem" "$T/ftps.key"

# S3: moto checks signatures once its first three calls (the IAM user, policy and key) are done.
# It checks them against werkzeug's request.url, which has %2F and the like decoded, so any
# listing by prefix would fail; it is handed the address as the client sent it instead.
INITIAL_NO_AUTH_ACTION_COUNT=3 start s3 $CD_TEST_S3_PORT python3 -c '
import sys, werkzeug.wrappers
from moto.server import main
werkzeug.wrappers.Request.url = property(lambda r: r.host_url[:-1] + r.environ["RAW_URI"])
main(sys.argv[1:])' -H 127.0.0.1 -p $CD_TEST_S3_PORT

export CD_TEST_WEBDAV_USER=deck CD_TEST_WEBDAV_PASS=dav-$RANDOM$RANDOM
start webdav $CD_TEST_WEBDAV_PORT rclone serve webdav "$T/dav" --config /dev/null \
    --addr 127.0.0.1:$CD_TEST_WEBDAV_PORT --user $CD_TEST_WEBDAV_USER --pass $CD_TEST_WEBDAV_PASS

export CD_TEST_SWIFT_USER=deck:tester CD_TEST_SWIFT_KEY=swift-$RANDOM$RANDOM
start swift $CD_TEST_SWIFT_PORT python3 stubs/swift_server.py $CD_TEST_SWIFT_PORT $CD_TEST_SWIFT_USER $CD_TEST_SWIFT_KEY
start licence $LICENSE_PORT python3 stubs/licence_server.py $LICENSE_PORT

for w in "${WAIT[@]}"; do
    name=${w%%:*} port=${w#*:}
    for _ in $(seq 150); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && continue 2
        sleep 0.2
    done
    echo "$name did not open port $port:"; cat "$T/$name.log"; exit 1
done

keys=$(python3 - "$CD_TEST_S3_PORT" <<'EOF'
import sys, boto3
iam = boto3.client("iam", endpoint_url=f"http://127.0.0.1:{sys.argv[1]}", region_name="us-east-1",
                   aws_access_key_id="setup", aws_secret_access_key="setup")
iam.create_user(UserName="deck")
iam.put_user_policy(UserName="deck", PolicyName="all", PolicyDocument=
    '{"Version":"2012-10-17","Statement":[{"Effect":"Allow","Action":"*","Resource":"*"}]}')
key = iam.create_access_key(UserName="deck")["AccessKey"]
print(key["AccessKeyId"], key["SecretAccessKey"])
EOF
) || { echo "moto setup failed"; cat "$T/s3.log"; exit 1; }
read -r CD_TEST_S3_KEY CD_TEST_S3_SECRET <<<"$keys"
export CD_TEST_S3_KEY CD_TEST_S3_SECRET

# --- build and test ---
dotnet build CaptainsDeck.sln -nologo -v q -clp:ErrorsOnly || { echo "the build failed"; exit 1; }
dotnet test CaptainsDeck.sln --no-build -nologo -v q --logger "console;verbosity=normal" "$@" 2>&1 | tee "$T/test.log"
rc=${PIPESTATUS[0]}

# The console logger ends each test project with "Total tests: N" and then "Passed: N",
# "Failed: N" and "Skipped: N" lines, each only when N is not 0.
read -r passed failed skipped < <(awk '/^ *Passed: *[0-9]+ *$/ {p += $2} /^ *Failed: *[0-9]+ *$/ {f += $2}
    /^ *Skipped: *[0-9]+ *$/ {s += $2} END {print p + 0, f + 0, s + 0}' "$T/test.log")
[ "$rc" -ne 0 ] && [ "$failed" -eq 0 ] && failed=1
echo "$passed passed, $failed failed$([ "$skipped" -gt 0 ] && echo ", $skipped skipped")"
exit $rc
