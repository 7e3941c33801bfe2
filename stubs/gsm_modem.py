#!/usr/bin/env python3
"""Stand-in for a GSM modem (the device), not part of the product.

Opens a pseudo-terminal and links it at the path given on the command line, so the server's
SMS gateway can open that path as its serial port (with ptyshim.so preloaded into the server).
It answers the AT commands in text mode as a modem does:
  AT, ATE0/ATE1 (echo, on at first), AT+CMGF=0/1 (text mode), AT+CNMI=<mode>,<mt>,... (mt 2:
  deliver new messages to the port as +CMT), AT+CMGS="<number>" (prompt "> ", text up to
  Ctrl+Z, answers +CMGS: <ref> and OK; Esc cancels); anything else answers ERROR.
Each line "<number> <text>" on standard input arrives as an incoming message:
  +CMT: "<number>","","<yy/MM/dd,hh:mm:ss+00>" then the text line
(only once AT+CNMI asked for delivery; otherwise it is dropped and said so).
Prints "ready <path>" once the path exists, and "SMS to <number>: <text>" for each message the
gateway sends. Ends at the end of standard input, removing the link.

Usage: python3 gsm_modem.py /tmp/gsm-modem
"""
import os
import pty
import select
import sys
import time
import tty


class Modem:
    def __init__(self, fd):
        self.fd = fd
        self.echo = True
        self.text_mode = False
        self.deliver = False
        self.line = b""
        self.recipient = None
        self.text = b""
        self.reference = 0

    def write(self, data):
        os.write(self.fd, data.encode("utf-8"))

    def feed(self, data):
        for value in data:
            byte = bytes([value])
            if self.recipient is not None:
                self.feed_text(byte)
                continue
            if self.echo:
                os.write(self.fd, byte)
            if byte == b"\r":
                self.command(self.line.decode("utf-8", "replace").strip())
                self.line = b""
            elif byte != b"\n":
                self.line += byte

    def feed_text(self, byte):
        if byte == b"\x1a":
            self.reference += 1
            print("SMS to %s: %s" % (self.recipient, self.text.decode("utf-8", "replace")), flush=True)
            self.write("\r\n+CMGS: %d\r\n\r\nOK\r\n" % self.reference)
            self.recipient = None
        elif byte == b"\x1b":
            self.recipient = None
            self.write("\r\nOK\r\n")
        else:
            if self.echo:
                os.write(self.fd, byte)
            self.text += byte

    def command(self, command):
        upper = command.upper()
        if command == "":
            return
        if upper == "AT":
            self.ok()
        elif upper in ("ATE0", "ATE1", "ATE"):
            self.echo = upper != "ATE0"
            self.ok()
        elif upper in ("AT+CMGF=0", "AT+CMGF=1"):
            self.text_mode = upper.endswith("1")
            self.ok()
        elif upper.startswith("AT+CNMI="):
            values = upper[len("AT+CNMI="):].split(",")
            self.deliver = len(values) > 1 and values[1].strip() == "2"
            self.ok()
        elif upper.startswith("AT+CMGS=") and self.text_mode:
            self.recipient = command[len("AT+CMGS="):].strip().strip('"')
            self.text = b""
            self.write("\r\n> ")
        else:
            self.write("\r\nERROR\r\n")

    def ok(self):
        self.write("\r\nOK\r\n")

    def incoming(self, line):
        number, _, text = line.partition(" ")
        if not self.deliver:
            print("not delivered (AT+CNMI did not ask for delivery): %s" % line, flush=True)
            return
        stamp = time.strftime("%y/%m/%d,%H:%M:%S+00", time.gmtime())
        self.write('\r\n+CMT: "%s","","%s"\r\n%s\r\n' % (number, stamp, text))


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: gsm_modem.py <path>")
    path = sys.argv[1]
    master, slave = pty.openpty()
    # raw port side; the slave stays open here so the master never reads a hang-up
    tty.setraw(slave)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    modem = Modem(master)
    print("ready %s" % path, flush=True)
    typed = b""
    try:
        while True:
            ready, _, _ = select.select([master, 0], [], [])
            if master in ready:
                modem.feed(os.read(master, 1024))
            if 0 in ready:
                data = os.read(0, 1024)
                if not data:
                    break
                typed += data
                while b"\n" in typed:
                    line, typed = typed.split(b"\n", 1)
                    line = line.decode("utf-8", "replace").rstrip("\r")
                    if line:
                        modem.incoming(line)
    finally:
        os.remove(path)


if __name__ == "__main__":
    main()
