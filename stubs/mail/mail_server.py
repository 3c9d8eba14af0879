#!/usr/bin/python3
"""Stand-in for the vendor's SMTP server (jobs 15 and 16): aiosmtpd on 127.0.0.1 with STARTTLS
and AUTH. It accepts only the configured user/password (after STARTTLS, as a real submission
port does) and saves every message it receives, unchanged, as a .eml file in the mail folder.
The certificate comes from stubs/mail/setup.sh (DNS:localhost, CA trusted by Mono). The TLS
context accepts TLS 1.0 up and ciphers at security level 0, because Mono's SmtpClient makes an
old TLS offer. Run with Debian's /usr/bin/python3 (python3-aiosmtpd belongs to it):

  /usr/bin/python3 stubs/mail/mail_server.py --port 8587 --user sender@mail.example \
      --password secret --maildir /tmp/mln-mail

It prints "ready <port>" once it listens, and runs until it is stopped (Ctrl+C / SIGTERM).
"""
import argparse, os, signal, ssl, threading, time, warnings
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

p = argparse.ArgumentParser()
p.add_argument("--port", type=int, default=8587)
p.add_argument("--user", required=True)
p.add_argument("--password", required=True)
p.add_argument("--maildir", required=True)
p.add_argument("--certs", default=os.environ.get("MLN_MAIL_CERTS", "/usr/local/share/mln-mail"))
a = p.parse_args()
os.makedirs(a.maildir, exist_ok=True)

ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
ctx.load_cert_chain(os.path.join(a.certs, "server.crt"), os.path.join(a.certs, "server.key"))
warnings.simplefilter("ignore", DeprecationWarning)   # TLSv1 below is on purpose
ctx.minimum_version = ssl.TLSVersion.TLSv1
ctx.set_ciphers("DEFAULT:@SECLEVEL=0")


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = (isinstance(auth_data, LoginPassword)
          and auth_data.login.decode() == a.user and auth_data.password.decode() == a.password)
    return AuthResult(success=ok, handled=False)   # handled=False: the server answers 535 itself


class Saver:
    count = 0

    async def handle_DATA(self, server, session, envelope):
        Saver.count += 1
        name = "%s-%03d.eml" % (time.strftime("%Y%m%d-%H%M%S"), Saver.count)
        tmp = os.path.join(a.maildir, name + ".part")
        with open(tmp, "wb") as f:
            f.write(envelope.original_content or envelope.content)
        os.replace(tmp, os.path.join(a.maildir, name))   # a reader never sees half a message
        print("saved %s from %s to %s" % (name, envelope.mail_from, ",".join(envelope.rcpt_tos)), flush=True)
        return "250 OK"


c = Controller(Saver(), hostname="127.0.0.1", port=a.port, tls_context=ctx, require_starttls=True,
               authenticator=authenticate, auth_require_tls=True, server_hostname="localhost")
c.start()
print("ready %d" % a.port, flush=True)
stop = threading.Event()
signal.signal(signal.SIGTERM, lambda *_: stop.set())
signal.signal(signal.SIGINT, lambda *_: stop.set())
stop.wait()
c.stop()
