#!/usr/bin/env python3
"""SMTP server for the mail tests: python3 smtp_server.py FOLDER [PORT]

Listens on 127.0.0.1:PORT (default 25) with Python's smtpd module (standard library up to Python 3.11) and
saves each message it receives as FOLDER/<n>.eml: the envelope ("X-Envelope-From:" and "X-Envelope-To:"
lines), then the message data exactly as sent (CRLF line ends kept, dot-stuffing removed)."""
import os, sys, warnings

warnings.simplefilter("ignore", DeprecationWarning)
import asyncore, smtpd


class Channel(smtpd.SMTPChannel):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, **kwargs)
        self._newline = b"\r\n"  # smtpd rejoins the data's lines with LF; keep the CRLF that was sent


class Server(smtpd.SMTPServer):
    channel_class = Channel
    count = 0

    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        Server.count += 1
        head = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (mailfrom, ", ".join(rcpttos))
        path = os.path.join(sys.argv[1], "%d.eml" % Server.count)
        with open(path + ".part", "wb") as f:
            f.write(head.encode() + data)
        os.rename(path + ".part", path)


Server(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 25), None, decode_data=False)
print("listening", flush=True)
asyncore.loop()
