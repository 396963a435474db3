#!/usr/bin/env bash
# Stand-in for the user's mail provider: Debian's dovecot-imapd (plain IMAP on 127.0.0.1:143,
# Maildir) and an aiosmtpd SMTP server (AUTH without TLS on 127.0.0.1:25) that delivers every
# message into the same mailbox, so sent mail arrives in the INBOX. One user; the special folders
# Drafts, Sent, Junk, Trash and Afgehandeld exist from the start.
#
#   stubs/mailserver/start.sh STATE_DIR     starts both in the background and waits for them
#   stubs/mailserver/start.sh STATE_DIR stop
#
# The user and password are MAIL_USER and MAIL_PASSWORD (defaults below); the mailbox belongs to
# nobody, since dovecot refuses root as mailbox owner. Installs its Debian packages when missing.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
DIR="$(mkdir -p "$1" && cd "$1" && pwd)"
chmod 755 "$DIR"
MAIL_USER="${MAIL_USER:-piet@example.org}"
MAIL_PASSWORD="${MAIL_PASSWORD:-geheim-wachtwoord}"
IMAP_PORT="${IMAP_PORT:-143}"
SMTP_PORT="${SMTP_PORT:-25}"

if [ "${2:-}" = "stop" ]; then
    [ -f "$DIR/smtp.pid" ] && kill "$(cat "$DIR/smtp.pid")" 2>/dev/null || true
    doveadm -c "$DIR/dovecot.conf" stop 2>/dev/null || true
    exit 0
fi

if ! command -v dovecot >/dev/null || ! /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd python3-aiosmtpd >/dev/null
fi

mkdir -p "$DIR/run" "$DIR/home"
chown nobody:nogroup "$DIR/home"
echo "$MAIL_USER:{PLAIN}$MAIL_PASSWORD" > "$DIR/users"
cat > "$DIR/dovecot.conf" <<CONF
base_dir = $DIR/run
log_path = $DIR/dovecot.log
listen = 127.0.0.1
protocols = imap
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:$DIR/home/Maildir:LAYOUT=fs
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $DIR/users
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$DIR/home
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Junk {
    special_use = \Junk
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
  mailbox Afgehandeld {
    auto = subscribe
  }
}
CONF

doveadm -c "$DIR/dovecot.conf" stop 2>/dev/null || true
dovecot -c "$DIR/dovecot.conf"

DOVECOT_CONF="$DIR/dovecot.conf" MAIL_USER="$MAIL_USER" MAIL_PASSWORD="$MAIL_PASSWORD" \
    /usr/bin/python3 "$HERE/smtp.py" --port "$SMTP_PORT" > "$DIR/smtp.log" 2>&1 &
echo $! > "$DIR/smtp.pid"

for _ in $(seq 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$IMAP_PORT") 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$SMTP_PORT") 2>/dev/null; then
        exit 0
    fi
    sleep 0.2
done
echo "mail servers did not start; see $DIR/dovecot.log and $DIR/smtp.log" >&2
exit 1
