"""SMTP half of the mail-server stand-in (see start.sh): aiosmtpd on loopback with AUTH PLAIN and
LOGIN and no TLS, checking the one user's password, and delivering each message into that user's
mailbox through dovecot's own delivery agent."""
import argparse
import asyncio
import os
import subprocess

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

USER = os.environ["MAIL_USER"]
PASSWORD = os.environ["MAIL_PASSWORD"]
CONF = os.environ["DOVECOT_CONF"]


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = (isinstance(auth_data, LoginPassword)
          and auth_data.login.decode() == USER and auth_data.password.decode() == PASSWORD)
    return AuthResult(success=ok)


class Deliver:
    async def handle_DATA(self, server, session, envelope):
        result = subprocess.run(
            ["/usr/lib/dovecot/dovecot-lda", "-c", CONF, "-d", USER, "-f", envelope.mail_from or ""],
            input=envelope.original_content or envelope.content, capture_output=True)
        if result.returncode != 0:
            return f"451 Bezorging mislukt: {result.stderr.decode(errors='replace').strip()}"
        return "250 OK"


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=25)
    port = parser.parse_args().port
    controller = Controller(Deliver(), hostname="127.0.0.1", port=port, authenticator=authenticate,
                            auth_require_tls=False, auth_required=True)
    controller.start()
    asyncio.get_event_loop().run_forever()
