#!/usr/bin/env python3
# Stand-in for a FRAKO device on the network: a Modbus TCP server on the given address, port 502,
# that answers Read Device Identification (0x2B / MEI 0x0E) with vendor FRAKO, the given product
# code and a revision, and any other request with exception 01 (illegal function).
# Usage: ModbusDevice.py ADDRESS PRODUCTCODE
import socketserver, struct, sys

OBJECTS = [b"FRAKO", sys.argv[2].encode("ascii"), b"1.0"]  # objects 00 VendorName, 01 ProductCode, 02 Revision


def answer(pdu):
    if len(pdu) < 4 or pdu[0] != 0x2B or pdu[1] != 0x0E or pdu[2] != 0x01:
        return bytes([pdu[0] | 0x80, 0x01])
    if pdu[3] >= len(OBJECTS):
        return bytes([0xAB, 0x02])
    ids = range(pdu[3], len(OBJECTS))
    body = b"".join(bytes([i, len(OBJECTS[i])]) + OBJECTS[i] for i in ids)
    return bytes([0x2B, 0x0E, 0x01, 0x01, 0x00, 0x00, len(ids)]) + body


class Handler(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def handle(self):
        try:
            while True:
                transaction, protocol, length, unit = struct.unpack(">HHHB", self.read(7))
                reply = answer(self.read(length - 1))
                self.request.sendall(struct.pack(">HHHB", transaction, protocol, len(reply) + 1, unit) + reply)
        except (EOFError, ConnectionError):
            pass


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer((sys.argv[1], 502), Handler).serve_forever()
