#!/usr/bin/env bash
# Stand-in for the partner's SFTP server: Debian's OpenSSH server on 127.0.0.1:22, with the
# account, password and remote folder that src/App.config names. Run as root.
set -euo pipefail
config="$(dirname "$0")/../src/App.config"
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$config"; }
username=$(setting username)
remote="$(setting sftp_directory)$(setting location)"

grep -q 'sftp\.upload-partner\.example' /etc/hosts || echo '127.0.0.1 sftp.upload-partner.example' >>/etc/hosts
id "$username" >/dev/null 2>&1 || useradd -m "$username"
echo "$username:$(setting password)" | chpasswd
mkdir -p "$remote"
chown "$username" "$remote"

if ! (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null; then
  mkdir -p /run/sshd
  ssh-keygen -A
  /usr/sbin/sshd -o ListenAddress=127.0.0.1 -o Port=22 -o PasswordAuthentication=yes
fi
# The service trusts the server only if its host keys stand in the known_hosts file.
known_hosts=$(setting known_hosts)
grep -q '^sftp\.upload-partner\.example ' "$known_hosts" 2>/dev/null || ssh-keyscan sftp.upload-partner.example >>"$known_hosts" 2>/dev/null
