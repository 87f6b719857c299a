"""Stand-in for SQL Server in this project's runs and tests: it keeps the tables in SQLite.

python3 stubs/sqlserver.py [PORT] [FILE] listens on 127.0.0.1 (port 1433 unless given) and speaks
only as much of TDS as SqlClient's Open and ExecuteNonQuery use. Each SQL batch runs through
sqlite3's executescript on one connection to FILE (in memory unless given), shared under a lock."""
import socketserver, sqlite3, struct, sys, threading


def text(s, width):
    """A string as TDS sends it: its length in characters (1 or 2 bytes), then UTF-16LE."""
    return struct.pack('<B' if width == 1 else '<H', len(s)) + s.encode('utf-16-le')


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


class Handler(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b''
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def message(self):
        kind, payload, last = None, b'', False
        while not last:
            kind, status, length = struct.unpack('>BBH', self.read(4))
            self.read(4)
            payload += self.read(length - 8)
            last = status & 0x01
        return kind, payload

    def handle(self):
        try:
            while True:
                kind, payload = self.message()
                answer = self.answer(kind, payload)
                self.request.sendall(struct.pack('>BBHHBB', 0x04, 0x01, len(answer) + 8, 0, 1, 0) + answer)
        except (EOFError, ConnectionError):
            pass

    def answer(self, kind, payload):
        if kind == 0x12:
            options = [(0x00, bytes([16, 0, 0, 0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x04, b'\x00')]
            offset, head, body = 5 * len(options) + 1, b'', b''
            for option, value in options:
                head += struct.pack('>BHH', option, offset + len(body), len(value))
                body += value
            return head + b'\xff' + body
        if kind == 0x10:
            ack = b'\x01' + bytes([0x74, 0, 0, 4]) + text('sqlserver.py', 1) + bytes([16, 0, 0, 0])
            return token(0xAD, ack) + done(0)
        if kind == 0x01:
            skip = struct.unpack('<I', payload[:4])[0]
            script = payload[skip:].decode('utf-16-le')
            with lock:
                before = database.total_changes
                try:
                    database.executescript(script)
                except sqlite3.Error as error:
                    body = struct.pack('<IBB', 50000, 1, 16) + text(str(error), 2) + text('sqlserver.py', 1)
                    return token(0xAA, body + text('', 1) + struct.pack('<I', 1)) + done(0x0002)
                return done(0x0010, database.total_changes - before)
        return done(0)


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 1433
    database = sqlite3.connect(sys.argv[2] if len(sys.argv) > 2 else ':memory:', check_same_thread=False)
    lock = threading.Lock()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler) as server:
        server.serve_forever()
