# Stand-in for a module and its VEPROG programmer on a serial port (not the
# module's firmware): opens a raw pty, prints its path, and answers there as a
# module of one KIND, keeping what is written to it for as long as it runs.
# It answers its own protocol only and lets the others' probes pass. Each
# thing it keeps is printed as a line: "features HEX", "bank B*I=V",
# "nosale clear", "firmware HEX".
#
#   /usr/bin/python3 stubs/module.py customer|garvato|pic [MODULE [VERSION]]
#   /usr/bin/python3 stubs/module.py pic MODULE VERSION set|clear [CHIP]
#
# VERSION is MAJOR.MINOR.PATCH for customer, A_B_PCSETUPVER_FW otherwise; a
# PIC module's No Sale starts set unless that argument says clear, and its
# chip is version 1.6 unless CHIP says another. The firmware printed is the
# flash from word 20h for a PIC module. A customer or Garvato module's flash
# holds FLASH bytes: a record past it is not acknowledged.
import os
import select
import sys
import tty


# Quiet this long, a module in its bootloader runs again. A little over a
# second: the Garvato programmer waits a second between handshake and records.
IDLE = 1.5
FLASH = 0x1000


def say(line):
    print(line, flush=True)


class Module:
    def __init__(self, name, version):
        self.name, self.version, self.data = name, version, b""
        self.firmware = None

    def idle(self):
        """Quiet for IDLE seconds: what was half sent is dropped, and a
        module in its bootloader runs again with what it was sent."""
        self.data = b""
        if self.firmware:
            say("firmware " + self.firmware.hex().upper())
        self.firmware = None


class Customer(Module):
    """Frames 09 LEN CMD ... CS, LEN counting the bytes after 09, CS making
    the frame's byte sum 0 (ComModule.CheckSum)."""

    def __init__(self, name="CASECRS", version="1.2.3"):
        Module.__init__(self, name, version)
        self.features = bytes(21)

    @staticmethod
    def frame(cmd, body=b""):
        f = bytes([0x09, len(body) + 3, cmd]) + body
        return f + bytes([-sum(f) & 0xFF])

    def feed(self, data):
        self.data += data
        reply = b""
        while True:
            start = self.data.find(b"\x09")
            if start < 0 or len(self.data) < start + 2:
                return reply
            f = self.data[start:start + self.data[start + 1] + 1]
            if len(f) < self.data[start + 1] + 1:
                return reply
            if sum(f) & 0xFF:
                self.data = self.data[start + 1:]
                continue
            self.data = self.data[start + len(f):]
            reply += self.command(f[2], f[3:-1])

    def command(self, cmd, body):
        if cmd == 0x81:
            major, minor, patch = (int(v) for v in self.version.split("."))
            word = major << 11 | minor << 6 | patch
            name = self.name.encode("ascii").ljust(10, b"\0")[:10]
            return self.frame(0x81, name + bytes([word >> 8, word & 0xFF]))
        if cmd == 0x82:
            return self.frame(0x82, self.features)
        if cmd == 0x83 and len(body) == 21:
            self.features = body
            say("features " + body.hex().upper())
            return b""
        if cmd == 0x8C and body == b"\x55":
            self.firmware = b""
            return self.frame(0x8C)
        if cmd == 0x3A and self.firmware is not None and len(body) == 128 and len(self.firmware) < FLASH:
            self.firmware += body
            return self.frame(0x3A)
        return b""


class Garvato(Module):
    """AT commands, one a line; bursts of 55 start the bootloader, which
    answers five 55s and takes records of a 2-byte big-endian length and that
    many bytes."""

    def __init__(self, name="PTM100", version="1_0_1_100"):
        Module.__init__(self, name, version)
        self.banks = {}

    def feed(self, data):
        self.data += data
        if self.firmware is None and b"\x55" * 8 in self.data:
            self.firmware = b""
            self.data = b""
            return b"\x55" * 5
        if self.firmware is not None:
            return self.record()
        reply = b""
        while b"\r\n" in self.data:
            line, self.data = self.data.split(b"\r\n", 1)
            at = line.find(b"AT+")
            if at >= 0:
                reply += self.command(line[at + 3:].decode("ascii", "replace"))
        return reply

    def command(self, command):
        if command == "VER?":
            return ("VER=%s_%s\r\n" % (self.name, self.version)).encode("ascii")
        if command.startswith("BANK") and command.endswith("?"):
            item = command[4:-1]
            return ("BANK%s=%s\r\n" % (item, self.banks.get(item, "0"))).encode("ascii")
        if command.startswith("BANK") and "=" in command:
            item, value = command[4:].split("=", 1)
            self.banks[item] = value
            say("bank %s=%s" % (item, value))
            return ("BANK%s=%s\r\n" % (item, value)).encode("ascii")
        return b""

    def record(self):
        reply = b""
        while True:
            self.data = self.data.lstrip(b"\x55")
            length = int.from_bytes(self.data[:2], "big")
            if len(self.data) < 2 or len(self.data) < 2 + length:
                return reply
            record, self.data = self.data[2:2 + length], self.data[2 + length:]
            if len(self.firmware) + length <= FLASH:
                self.firmware += record
                reply += b"\x11"


def crc16(data):
    """CRC-16, polynomial 0x1021, initial value 0, as PCSetup's CRC class."""
    crc = 0
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = (crc << 1 ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return bytes([crc & 0xFF, crc >> 8])


class Pic(Module):
    """Commands BA B3 (version), BA B1 (No Sale status), ONSALE (clear it); 0F
    starts the bootloader, whose packets follow a 0F (STX) up to an unescaped
    04, 05 escaping 04, 05 and 0F, and end in the CRC of the rest."""

    WORDS = 0x400
    DEVICE_ID = 0x200

    def __init__(self, name="PROPLME", version="1_0_1_100", nosale="set", chip="1.6"):
        Module.__init__(self, name, version)
        self.nosale = nosale == "set"
        self.chip = tuple(int(v) for v in chip.split("."))
        self.flash = [0x3FFF] * self.WORDS
        self.packet = None
        self.escaped = self.dirty = False

    def feed(self, data):
        self.data += data
        reply = b""
        while self.packet is None:
            found = [(self.data.find(p), p) for p in (b"\x0f", b"\xba\xb3", b"\xba\xb1", b"ONSALE")]
            found = [f for f in found if f[0] >= 0]
            if not found:
                return reply
            at, command = min(found)
            self.data = self.data[at + len(command):]
            if command == b"\xba\xb3":
                reply += ("FW:%s_%s " % (self.name, self.version)).encode("ascii")
            elif command == b"\xba\xb1":
                reply += b"\xba\xb1" + (b"\x8d" if self.nosale else b"\x00")
            elif command == b"ONSALE":
                self.nosale = False
                say("nosale clear")
                reply += b"\xba\xb2"
            else:
                self.data = b"\x0f" + self.data
                self.packet = bytearray()
        for b in self.data:
            if self.escaped:
                self.packet.append(b)
                self.escaped = False
            elif b == 0x0F:
                self.packet = bytearray()
                reply += b"\x0f"
            elif b == 0x05:
                self.escaped = True
            elif b == 0x04:
                reply += self.command(bytes(self.packet))
                self.packet = bytearray()
            else:
                self.packet.append(b)
        self.data = b""
        return reply

    @staticmethod
    def frame(cmd, body=b""):
        out = b"\x0f"
        for b in bytes([cmd]) + body + crc16(bytes([cmd]) + body):
            out += bytes([5, b]) if b in (4, 5, 0x0F) else bytes([b])
        return out + b"\x04"

    def image(self, start, end):
        return b"".join(bytes([w & 0xFF, w >> 8]) for w in self.flash[start:end])

    def command(self, packet):
        body = packet[:-2]
        if len(packet) < 3 or crc16(body) != packet[-2:]:
            return b""
        cmd = body[0]
        if cmd == 0x00:
            words, ident = self.WORDS, self.DEVICE_ID
            return self.frame(0, bytes([self.chip[0], self.chip[1], 0, 0, words & 0xFF, words >> 8, 0, 0, ident & 0xFF, ident >> 8]))
        if cmd == 0x03:
            address = int.from_bytes(body[1:5], "little")
            for row in range(body[5]):
                start = address - 32 * row
                self.flash[start:start + 32] = [0x3FFF] * 32
            self.dirty = True
            return self.frame(3)
        if cmd == 0x04:
            address = body[1] | body[2] << 8
            data = body[6:70]
            if self.chip >= (1, 6):
                data = bytes(b ^ 0x39 for b in data)
            self.flash[address:address + 32] = [data[i] | data[i + 1] << 8 for i in range(0, 64, 2)]
            self.dirty = True
            return self.frame(4)
        if cmd == 0x02:
            address = int.from_bytes(body[1:5], "little")
            count = body[5] | body[6] << 8
            return self.frame(2, b"".join(crc16(self.image(address, address + 32 * (n + 1))) for n in range(count)))
        return b""

    def idle(self):
        if self.dirty:
            end = max([a + 1 for a, w in enumerate(self.flash) if w != 0x3FFF] + [0x20])
            self.firmware = self.image(0x20, (end + 31) // 32 * 32)
        Module.idle(self)
        self.packet = None
        self.escaped = self.dirty = False


def main():
    kinds = {"customer": Customer, "garvato": Garvato, "pic": Pic}
    module = kinds[sys.argv[1]](*sys.argv[2:])
    master, slave = os.openpty()
    tty.setraw(slave)
    say(os.ttyname(slave))
    while True:
        if not select.select([master], [], [], IDLE)[0]:
            module.idle()
            continue
        reply = module.feed(os.read(master, 4096))
        if reply:
            os.write(master, reply)


main()
