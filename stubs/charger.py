#!/usr/bin/env python3
"""STAND-IN for the USB HID battery charger that UC4Tool talks to.

Plugging it in is starting this script; unplugging it is ending it (Ctrl+C or SIGTERM). It opens a
pseudo-terminal in raw mode and announces it in a file <pid>.charger in the folder named by
UC4_CHARGER_DIR (default: uc4-chargers under the temp folder), where the HidType stand-in
(stubs/HidType.Win32.cs) finds it: key=value lines path, vid, pid, serial, input, output.

Reports: the PC writes [0x01, n, n bytes] padded to the output length, the charger answers
[0x02, n, n bytes] padded to the input length. Frames: PC AA 12 len data chk, charger AA 21 len data
chk, chk = low byte of address + len + data, every 0xAA after the first doubled. It keeps its state
(mode app/boot, versions, working parameters, production date, flashed pages); after the reboot to
the app it reports the version found in the info table of the image it received.
"""
import argparse
import atexit
import datetime
import os
import select
import signal
import struct
import sys
import tempfile
import tty

INPUT_LENGTH = 65
OUTPUT_LENGTH = 65
PAGE_SIZE = 128


def version(text):
    parts = [int(p) for p in text.split('.')]
    return bytes((parts + [0, 0, 0, 0])[:4])


def encode_frame(data):
    """A charger frame: AA 21 len data chk, every 0xAA after the first doubled."""
    body = bytes([0x21, len(data)]) + bytes(data)
    body += bytes([sum(body) & 0xFF])
    return b'\xAA' + body.replace(b'\xAA', b'\xAA\xAA')


class FrameDecoder:
    """Reads PC frames (AA 12 len data chk) byte by byte, as the tool reads the charger's."""

    def __init__(self):
        self.state = 'sync'
        self.sync_count = 0
        self.data = bytearray()

    def feed(self, byte):
        """Returns the data of a frame whose checksum holds, once its last byte arrives."""
        if byte == 0xAA:
            self.sync_count += 1
            if self.sync_count & 1:
                return None
        else:
            if self.sync_count & 1:
                self.state = 'address'
            self.sync_count = 0
        if self.state == 'address':
            self.state = 'length' if byte == 0x12 else 'sync'
            self.checksum = byte
        elif self.state == 'length':
            self.length = byte
            self.data = bytearray()
            self.checksum += byte
            self.state = 'data' if byte else 'checksum'
        elif self.state == 'data':
            self.data.append(byte)
            self.checksum += byte
            if len(self.data) == self.length:
                self.state = 'checksum'
        elif self.state == 'checksum':
            self.state = 'sync'
            if byte == self.checksum & 0xFF:
                return bytes(self.data)
        return None

    def partial(self):
        """The data received so far of a frame still coming in, else None."""
        return bytes(self.data) if self.state in ('data', 'checksum') else None


class Charger:
    def __init__(self, args):
        self.pn = args.pn.encode()[:8].ljust(8, b'\0')
        self.hw = version(args.hw_version)
        self.boot = version('1.0')
        self.app = version(args.app_version)
        self.calibrated = not args.uncalibrated
        self.date = None if args.no_date else bytes([20, 1, 2, 3, 4, 5])
        self.in_app = True
        self.battery_type, self.millivolt, self.milliamp = 1, 4350, 1000
        self.app_start = 0
        self.app_image = {}
        self.data_image = {}

    def query_reply(self):
        reply = bytearray(39)
        reply[0] = 0xE1
        reply[1:9] = self.pn
        reply[9:13] = self.hw
        reply[13:17] = self.boot
        reply[17:21] = self.app
        reply[31] = 0xFF if self.date is None else 0x00
        reply[32] = 0x00 if self.calibrated else 0xFF
        reply[33:39] = self.date or b'\xFF' * 6
        return bytes(reply)

    def image_bytes(self, pages, start, size):
        return b''.join(pages.get(start + offset, b'\xFF' * PAGE_SIZE) for offset in range(0, size, PAGE_SIZE))[:size]

    def version_in_image(self):
        """The software version in the info table whose address lies at app offset 0x28."""
        size = max(self.app_image) + PAGE_SIZE - self.app_start
        image = self.image_bytes(self.app_image, self.app_start, size)
        table = struct.unpack_from('<I', image, 0x28)[0] - self.app_start
        return image[table + 16:table + 20]

    def handle(self, frame):
        """The reply data to a whole PC frame, or None."""
        command = frame[0]
        if command == 0x00:
            return bytes([0x00, 1 if self.in_app else 0])
        if command == 0xE0:
            return self.query_reply()
        if command == 0xAC and self.in_app:
            self.date = frame[1:7]
            return bytes([0xAD, 0x00])
        if command == 0xF0 and frame[1:2] == b'\xAC':
            self.in_app = False
            return bytes([0xF1, 0x00])
        if command == 0xF2 and self.in_app:
            if frame[1] == 1:
                self.battery_type, self.millivolt, self.milliamp = struct.unpack_from('<HHH', frame, 2)
            return bytes([0xF3, 0x00]) + struct.pack('<HHH', self.battery_type, self.millivolt, self.milliamp)
        if command == 0xF2:
            self.app_start = struct.unpack_from('<I', frame, 2)[0]
            self.app_image = {}
            return bytes([0xF3, 0x00, 0x00])
        if command == 0xF4 and not self.in_app:
            address = struct.unpack_from('<I', frame, 2)[0]
            self.app_image[address] = frame[6:6 + PAGE_SIZE]
            return bytes([0xF5, 0x00]) + frame[2:6] + b'\x00'
        if command == 0xF6 and not self.in_app:
            start, size, checksum = struct.unpack_from('<III', frame, 3)
            image = self.image_bytes(self.app_image, start, size)
            total = sum(struct.unpack('<%dI' % (len(image) // 4), image)) & 0xFFFFFFFF
            return bytes([0xF7, 0x00, 0x00 if total == checksum else 0x01])
        if command == 0x20 and frame[1] == 0x05 and not self.in_app:
            address = struct.unpack_from('<I', frame, 5)[0]
            self.data_image[address] = frame[29:29 + frame[9]]
            return bytes([0x20, 0x05])
        if command == 0x20 and frame[1] == 0x06 and not self.in_app:
            start, size, checksum = struct.unpack_from('<III', frame, 5)
            total = sum(self.image_bytes(self.data_image, start, size)) & 0xFFFFFFFF
            return bytes([0x20, 0x06 if total == checksum else 0x00])
        if command == 0xFC and frame[1:2] == b'\xCA':
            if self.app_image:
                self.app = self.version_in_image()
            self.in_app = True
            return bytes([0xFD])
        return None

    def continue_reply(self, partial):
        """The answer to one part of a frame that spans several reports."""
        if partial[:1] == b'\xF4' and len(partial) >= 6:
            return bytes([0xF5, 0x00]) + partial[2:6] + b'\x01'
        if partial[:2] == b'\x20\x05':
            return bytes([0x20, 0x04])
        return None


def reports(data):
    """Splits charger frame bytes into input reports [0x02, n, n bytes]."""
    for start in range(0, len(data), INPUT_LENGTH - 2):
        chunk = data[start:start + INPUT_LENGTH - 2]
        yield (bytes([0x02, len(chunk)]) + chunk).ljust(INPUT_LENGTH, b'\0')


def main():
    parser = argparse.ArgumentParser(description='Stand-in UC4 charger on a pseudo-terminal.')
    parser.add_argument('--vid', type=lambda t: int(t, 0), default=0x1209)
    parser.add_argument('--pid', type=lambda t: int(t, 0), default=0x0001)
    parser.add_argument('--pn', default='UC4', help='product name; one starting "ATE" takes FirmwareATE')
    parser.add_argument('--hw-version', default='1.0.0.0')
    parser.add_argument('--app-version', default='1.2.0.0', help='an older one than the Firmware asks for an update')
    parser.add_argument('--no-date', action='store_true', help='production date not yet written')
    parser.add_argument('--uncalibrated', action='store_true')
    args = parser.parse_args()
    charger = Charger(args)

    master, slave = os.openpty()
    tty.setraw(slave)
    # The charger keeps the slave side open itself, so the tool closing and reopening the device
    # never hangs up the master.
    path = os.ttyname(slave)
    folder = os.environ.get('UC4_CHARGER_DIR') or os.path.join(tempfile.gettempdir(), 'uc4-chargers')
    os.makedirs(folder, exist_ok=True)
    announcement = os.path.join(folder, '%d.charger' % os.getpid())
    atexit.register(lambda: os.path.exists(announcement) and os.remove(announcement))
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    with open(announcement + '.tmp', 'w') as f:
        f.write('path=%s\nvid=0x%04X\npid=0x%04X\nserial=UC4-%d\ninput=%d\noutput=%d\n'
                % (path, args.vid, args.pid, os.getpid(), INPUT_LENGTH, OUTPUT_LENGTH))
    os.rename(announcement + '.tmp', announcement)
    print('charger on %s, announced in %s' % (path, announcement), flush=True)

    decoder = FrameDecoder()
    pending = b''
    try:
        while True:
            select.select([master], [], [])
            pending += os.read(master, 4096)
            while len(pending) >= OUTPUT_LENGTH:
                report, pending = pending[:OUTPUT_LENGTH], pending[OUTPUT_LENGTH:]
                if report[0] != 0x01:
                    continue
                reply = None
                for byte in report[2:2 + report[1]]:
                    frame = decoder.feed(byte)
                    if frame is not None:
                        reply = charger.handle(frame)
                if reply is None and decoder.partial() is not None:
                    reply = charger.continue_reply(decoder.partial())
                if reply is not None:
                    for out in reports(encode_frame(reply)):
                        os.write(master, out)
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
