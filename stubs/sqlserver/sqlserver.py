#!/usr/bin/env python3
# Stand-in SQL Server for NBioInterop: speaks just the part of TDS that Mono's SqlClient uses for
# Form1's statements, on 127.0.0.1, and hands each statement with its parameters to in-memory sqlite3.
# Usage: sqlserver.py PORT SCHEMA.sql   (PORT 0 takes a free port; the bound one is printed)
import re, socketserver, sqlite3, struct, sys, threading

COLLATION = b'\x09\x04\xd0\x00\x34'
PRELOGIN = bytes.fromhex('00000B0006 0100110001 FF 0F0000000000 02')
TYPES = {str: b'\xe7\xff\xff' + COLLATION, bytes: b'\xa5\xff\xff', int: b'\x26\x04'}


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status, count=0, curcmd=0):
    return b'\xfd' + struct.pack('<HHQ', status, curcmd, count)


ACK = b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver') + b'\x0f\x00\x00\x00'
LOGIN = b'\xad' + struct.pack('<H', len(ACK)) + ACK + b'\xe3\x08\x00\x07\x05' + COLLATION + b'\x00' + done(0)


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + struct.pack('<H', len(message)) + message.encode('utf-16-le')
    body += b_varchar('') + b_varchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body + done(2)


def read_plp(data, pos):
    if data[pos:pos + 8] == b'\xff' * 8:
        return None, pos + 8
    value, pos = b'', pos + 8
    while True:
        size = struct.unpack_from('<I', data, pos)[0]
        if size == 0:
            return value, pos + 4
        value, pos = value + data[pos + 4:pos + 4 + size], pos + 4 + size


def read_rpc(data):
    """sp_executesql: the statement, its declarations, then @Name parameters."""
    pos = struct.unpack_from('<I', data)[0] + 6
    params = []
    while pos < len(data):
        name = data[pos + 1:pos + 1 + 2 * data[pos]].decode('utf-16-le')
        pos += 2 + 2 * data[pos]
        kind = data[pos]
        if kind == 0x26:
            size = data[pos + 2]
            value = int.from_bytes(data[pos + 3:pos + 3 + size], 'little', signed=True) if size else None
            pos += 3 + size
        elif kind in (0xe7, 0xa5):
            maxlen = struct.unpack_from('<H', data, pos + 1)[0]
            pos += 3 + (5 if kind == 0xe7 else 0)
            if maxlen == 0xffff:
                value, pos = read_plp(data, pos)
            else:
                size = struct.unpack_from('<H', data, pos)[0]
                value = None if size == 0xffff else data[pos + 2:pos + 2 + size]
                pos += 2 + (0 if value is None else size)
            if kind == 0xe7 and value is not None:
                value = value.decode('utf-16-le')
        else:
            raise ValueError('parameter type 0x%02x not supported' % kind)
        params.append((name, value))
    return params[0][1], {name[1:]: value for name, value in params[2:]}


def column(value):
    if value is None:
        return b'\xff' * 8
    if isinstance(value, int):
        return b'\x04' + struct.pack('<i', value)
    data = value.encode('utf-16-le') if isinstance(value, str) else value
    return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + b'\0\0\0\0'


class Connection(socketserver.BaseRequestHandler):
    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, data):
        packets = [data[i:i + 4088] for i in range(0, len(data), 4088)] or [b'']
        self.request.sendall(b''.join(struct.pack('>BBHHBB', 4, int(n == len(packets) - 1), len(p) + 8, 0, (n + 1) & 255, 0) + p
                                      for n, p in enumerate(packets)))

    def handle(self):
        try:
            while True:
                data = b''
                while True:
                    kind, status, length = struct.unpack('>BBH', self.read(4))
                    data += self.read(length - 4)[4:]
                    if status & 1:
                        break
                if kind == 0x12:
                    self.send(PRELOGIN)
                elif kind == 0x10:
                    self.send(LOGIN)
                elif kind == 0x01:
                    self.send(execute(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {}))
                elif kind == 0x03:
                    try:
                        self.send(execute(*read_rpc(data)))
                    except ValueError as e:
                        self.send(error(str(e)))
        except (EOFError, ConnectionError):
            pass


def execute(sql, args):
    with lock:
        try:
            cursor = db.execute(sql, args)
            rows = cursor.fetchall()
        except sqlite3.Error as e:
            return error(str(e))
    if cursor.description is None:
        return done(0x10, max(cursor.rowcount, 0))
    meta = b'\x81' + struct.pack('<H', len(cursor.description))
    for i, desc in enumerate(cursor.description):
        kind = next((type(row[i]) for row in rows if row[i] is not None), str)
        meta += b'\0\0\0\0\x01\0' + TYPES[kind] + b_varchar(desc[0])
    body = b''.join(b'\xd1' + b''.join(column(value) for value in row) for row in rows)
    return meta + body + done(0x10, len(rows), 0xc1)


db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
lock = threading.Lock()

if __name__ == '__main__':
    with open(sys.argv[2]) as schema:
        db.executescript(re.sub(r'\(max\)', '', schema.read(), flags=re.I))
    server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Connection)
    print('listening on 127.0.0.1,%d' % server.server_address[1], flush=True)
    server.serve_forever()
