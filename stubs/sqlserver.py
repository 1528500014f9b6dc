#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, the site database host that cannot be had here.

A small TDS 7.4 server on 127.0.0.1 that hands the SQL it receives to SQLite, one file per
catalog. It speaks the part of the protocol that System.Data.SqlClient uses with this library:
PRELOGIN (no TLS), LOGIN7 with SQL logins, SQL batches, sp_executesql calls, transaction
manager requests and attention. It translates only the T-SQL forms that the library, the schema
and the seeds send and SQLite lacks. Results are typed from the declared column types; an
expression has none, so its value gives the type (GETDATE()'s text becomes a DATETIME).

  python3 stubs/sqlserver.py --port PORT --data DIR [--login USER=PASSWORD ...]
                             [--script CATALOG=FILE.sql ...]

A catalog named by --script is made anew in DIR and its scripts run in order before the first
client; other catalogs are the DIR/<CATALOG>.db files already there.
"""
import argparse
import datetime
import os
import re
import socket
import sqlite3
import struct
import threading

COLLATION = b'\x09\x04\xd0\x00\x34'
TDS_VERSION = 0x74000004
EPOCH = datetime.datetime(1900, 1, 1)
CURCMD = {'SELECT': 0xC1, 'INSERT': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5}
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
GETDATE_TEXT = re.compile(r'^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$')


class Text(str):
    """A value of a column declared as text."""


def parse_datetime(text):
    for fmt in ('%Y-%m-%d %H:%M:%S.%f', '%Y-%m-%d %H:%M:%S', '%Y-%m-%d'):
        try:
            return datetime.datetime.strptime(text, fmt)
        except ValueError:
            pass
    return Text(text)


def datetime_text(value):
    return value.strftime('%Y-%m-%d %H:%M:%S.') + '%03d' % (value.microsecond // 1000)


for _name in ('INT', 'INTEGER'):
    sqlite3.register_converter(_name, int)
sqlite3.register_converter('DATETIME', lambda b: parse_datetime(b.decode()))
for _name in ('NVARCHAR', 'XML'):
    sqlite3.register_converter(_name, lambda b: Text(b.decode()))


# ---- T-SQL to SQLite -------------------------------------------------------------------------

CODE_RULES = [
    (re.compile(r'\bISNULL\s*\(', re.I), 'IFNULL('),
    (re.compile(r'(\[dbo\]|\bdbo)\.', re.I), ''),
    (re.compile(r'\(\s*MAX\s*\)', re.I), ''),
    (re.compile(r'\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)', re.I), 'INTEGER PRIMARY KEY AUTOINCREMENT'),
    (re.compile(r'\b0x([0-9a-f]*)\b', re.I), r"X'\1'"),
    (re.compile(r'\bN$'), ''),  # N'...' literal: the N stands just before the quote
]
TOP = re.compile(r'\bTOP\s*\(?\s*(\d+)\s*\)?', re.I)
COMMENT = re.compile(r'--[^\n]*')
LITERAL = re.compile(r"('(?:[^']|'')*'|--[^\n]*)")  # literals and comments: left as they are


def statements(sql):
    """Splits a batch at the semicolons outside literals and comments, and translates each statement."""
    result, current = [], []
    for i, part in enumerate(LITERAL.split(sql)):
        if i % 2:
            current.append(part)
            continue
        pieces = part.split(';')
        for j, piece in enumerate(pieces):
            for rule, repl in CODE_RULES:
                piece = rule.sub(repl, piece)
            current.append(piece)
            if j < len(pieces) - 1:
                result.append(''.join(current))
                current = []
    result.append(''.join(current))
    translated = []
    for stmt in result:
        stmt = stmt.strip()
        if not COMMENT.sub('', stmt).strip():
            continue
        top = TOP.search(LITERAL.split(stmt)[0])
        if top:
            stmt = stmt[:top.start()] + stmt[top.end():] + ' LIMIT ' + top.group(1)
        translated.append(stmt)
    return translated


def open_catalog(path):
    db = sqlite3.connect(path, timeout=60, isolation_level=None, detect_types=sqlite3.PARSE_DECLTYPES)
    db.create_function('GETDATE', 0, lambda: datetime_text(datetime.datetime.now()))
    return db


# ---- Writing tokens --------------------------------------------------------------------------

def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(text)]) + data


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def done(status, curcmd=0, count=0, token=0xFD):
    return bytes([token]) + struct.pack('<HHQ', status, curcmd, count)


def error(number, message, klass=16, state=1):
    body = (struct.pack('<iBB', number, state, klass) + us_varchar(message) + b_varchar('STANDIN')
            + b_varchar('') + struct.pack('<i', 1))
    return b'\xaa' + struct.pack('<H', len(body)) + body


def plp(data):
    if data is None:
        return b'\xff' * 8
    chunk = struct.pack('<I', len(data)) + data if data else b''
    return struct.pack('<Q', len(data)) + chunk + struct.pack('<I', 0)


def column_kind(values):
    sample = next((v for v in values if v is not None), None)
    if isinstance(sample, str) and not isinstance(sample, Text) and GETDATE_TEXT.match(sample):
        return 'datetime'
    if isinstance(sample, datetime.datetime):
        return 'datetime'
    if isinstance(sample, bytes):
        return 'varbinary'
    if isinstance(sample, int):
        return 'int' if all(v is None or -2 ** 31 <= v < 2 ** 31 for v in values) else 'bigint'
    return 'plp' if any(isinstance(v, str) and len(v) > 4000 for v in values) else 'nvarchar'


TYPE_INFO = {
    'int': b'\x26\x04', 'bigint': b'\x26\x08', 'datetime': b'\x6f\x08',
    'nvarchar': b'\xe7\x40\x1f' + COLLATION, 'plp': b'\xe7\xff\xff' + COLLATION,
    'varbinary': b'\xa5\x40\x1f',
}


def encode(kind, value):
    if kind in ('int', 'bigint', 'datetime'):
        if value is None:
            return b'\x00'
        if kind == 'int':
            return b'\x04' + struct.pack('<i', value)
        if kind == 'bigint':
            return b'\x08' + struct.pack('<q', value)
        if isinstance(value, str):
            value = parse_datetime(value)
        delta = value - EPOCH
        ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
        return b'\x08' + struct.pack('<iI', delta.days, ticks)
    if value is None:
        return plp(None) if kind == 'plp' else b'\xff\xff'
    if kind == 'varbinary':
        return struct.pack('<H', len(value)) + value
    data = str(value).encode('utf-16-le')
    return plp(data) if kind == 'plp' else struct.pack('<H', len(data)) + data


def result_set(cursor):
    rows = cursor.fetchall()
    names = [d[0] for d in cursor.description]
    kinds = [column_kind([row[i] for row in rows]) for i in range(len(names))]
    out = [b'\x81', struct.pack('<H', len(names))]
    for name, kind in zip(names, kinds):
        out += [struct.pack('<IH', 0, 0x0001), TYPE_INFO[kind], b_varchar(name)]
    for row in rows:
        out.append(b'\xd1')
        out += [encode(kind, value) for kind, value in zip(kinds, row)]
    return b''.join(out), len(rows)


# ---- Reading requests ------------------------------------------------------------------------

class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        total = self.unpack('<Q')
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        parts = []
        while True:
            size = self.unpack('<I')
            if size == 0:
                return b''.join(parts)
            parts.append(self.take(size))

    def param(self):
        name = self.take(2 * self.unpack('<B')).decode('utf-16-le')
        self.take(1)  # status flags
        kind = self.unpack('<B')
        if kind in (0x26, 0x6F):  # INTN DATETIMN
            self.take(1)
            data = self.take(self.unpack('<B'))
            if not data:
                return name, None
            if kind == 0x26:
                return name, int.from_bytes(data, 'little', signed=True)
            days, ticks = struct.unpack('<iI', data)
            return name, datetime_text(EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3)))
        if kind in (0xE7, 0xA5):  # NVARCHAR VARBINARY
            size = self.unpack('<H')
            if kind == 0xE7:
                self.take(5)
            if size == 0xFFFF:
                data = self.plp()
            else:
                length = self.unpack('<H')
                data = None if length == 0xFFFF else self.take(length)
            return name, data if data is None or kind == 0xA5 else data.decode('utf-16-le')
        if kind == 0xF1:  # XML: UTF-16, with a byte order mark
            self.take(1)
            data = self.plp()
            return name, None if data is None else data.decode('utf-16')
        raise ValueError('parameter type 0x%02X is not supported' % kind)


def skip_all_headers(data):
    return struct.unpack('<I', data[:4])[0]


# ---- Connections -----------------------------------------------------------------------------

class Session:
    def __init__(self, server, sock):
        self.server, self.sock = server, sock
        self.db = None
        self.packet_size = 4096
        self.in_transaction = False
        self.descriptor = 0

    def receive(self):
        kind, status, parts = None, 0, []
        while True:
            header = self.read_exact(8)
            if header is None:
                return None, 0, None
            kind = header[0]
            if not parts:
                status = header[1]
            parts.append(self.read_exact(struct.unpack('>H', header[2:4])[0] - 8) or b'')
            if header[1] & 0x01:
                return kind, status, b''.join(parts)

    def read_exact(self, n):
        data = b''
        while len(data) < n:
            chunk = self.sock.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, kind, payload):
        room = self.packet_size - 8
        chunks = [payload[i:i + room] for i in range(0, len(payload), room)] or [b'']
        for number, chunk in enumerate(chunks):
            last = number == len(chunks) - 1
            header = struct.pack('>BBHHBB', kind, 1 if last else 0, len(chunk) + 8, 0, (number + 1) % 256, 0)
            self.sock.sendall(header + chunk)

    def run(self):
        try:
            while True:
                kind, status, data = self.receive()
                if kind is None:
                    return
                if status & 0x08:
                    self.end_transaction('ROLLBACK')
                handler = {0x12: self.prelogin, 0x10: self.login, 0x01: self.batch, 0x03: self.rpc,
                           0x0E: self.transaction, 0x06: lambda data: done(DONE_ATTN)}.get(kind)
                reply = handler(data) if handler else error(50000, 'Request type %d not supported' % kind) + done(DONE_ERROR)
                self.send(0x04, reply)
        except (OSError, ConnectionError):
            pass
        finally:
            self.end_transaction('ROLLBACK')
            if self.db:
                self.db.close()
            self.sock.close()

    def prelogin(self, data):
        options = [(0, b'\x0f\x00\x07\xd0\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, data):
        def field(at):
            offset, length = struct.unpack('<HH', data[at:at + 4])
            return data[offset:offset + 2 * length]
        self.packet_size = struct.unpack('<I', data[8:12])[0] or 4096
        user = field(40).decode('utf-16-le')
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode('utf-16-le')
        catalog = field(68).decode('utf-16-le') or 'master'
        if self.server.logins.get(user) != password:
            self.packet_size = 4096
            return error(18456, "Login failed for user '%s'." % user, klass=14) + done(DONE_ERROR)
        path = self.server.catalog_path(catalog)
        if not os.path.exists(path):
            self.packet_size = 4096
            return error(4060, 'Cannot open database "%s" requested by the login.' % catalog, klass=11) + done(DONE_ERROR)
        self.db = open_catalog(path)
        ack = b'\x01' + struct.pack('>I', TDS_VERSION) + b_varchar('Microsoft SQL Server') + b'\x0f\x00\x07\xd0'
        size = str(self.packet_size)
        return (b'\xad' + struct.pack('<H', len(ack)) + ack
                + envchange(1, b_varchar(catalog), b_varchar('master'))
                + envchange(7, bytes([5]) + COLLATION, b'\x00')
                + envchange(4, b_varchar(size), b_varchar(size))
                + done(0))

    def batch(self, data):
        sql = data[skip_all_headers(data):].decode('utf-16-le')
        return self.execute(sql, {}, 0xFD)

    def rpc(self, data):
        reader = Reader(data, skip_all_headers(data))
        if reader.unpack('<H') != 0xFFFF or reader.unpack('<H') != 10:
            return error(2812, 'Only sp_executesql is supported.') + done(DONE_ERROR, token=0xFE)
        reader.take(2)
        params = []
        try:
            while reader.pos < len(data):
                params.append(reader.param())
        except (ValueError, struct.error) as ex:
            return error(8016, str(ex)) + done(DONE_ERROR, token=0xFE)
        values = {name.lstrip('@'): value for name, value in params[2:]}
        out = self.execute(params[0][1], values, 0xFF)
        return out + b'\x79' + struct.pack('<i', 0) + done(DONE_ERROR if self.failed else 0, token=0xFE)

    def execute(self, sql, values, token):
        """Runs the statements of a batch; each ends in a DONE (or DONEINPROC) token."""
        out, self.failed = [], False
        items = statements(sql)
        for number, stmt in enumerate(items):
            more = DONE_MORE if number < len(items) - 1 or token == 0xFF else 0
            verb = COMMENT.sub('', stmt).split(None, 1)[0].upper()
            try:
                cursor = self.db.execute(stmt, values)
                if cursor.description:
                    rows, count = result_set(cursor)
                    out += [rows, done(more | DONE_COUNT, CURCMD['SELECT'], count, token)]
                elif verb in CURCMD:
                    out.append(done(more | DONE_COUNT, CURCMD[verb], cursor.rowcount, token))
                else:
                    out.append(done(more, 0, 0, token))
            except (sqlite3.Error, ValueError) as ex:
                self.failed = True
                out += [error(50000, str(ex)), done(DONE_ERROR | (more if token == 0xFF else 0), 0, 0, token)]
                break
        if not items and token == 0xFD:
            out.append(done(0))
        return b''.join(out)

    def transaction(self, data):
        request = struct.unpack('<H', data[skip_all_headers(data):][:2])[0]
        old = bytes([8]) + struct.pack('<Q', self.descriptor)
        try:
            if request == 5:
                self.db.execute('BEGIN IMMEDIATE')
                self.in_transaction = True
                self.descriptor += 1
                return envchange(8, bytes([8]) + struct.pack('<Q', self.descriptor), b'\x00') + done(0)
            if request in (7, 8) and self.in_transaction:
                self.end_transaction('COMMIT' if request == 7 else 'ROLLBACK')
                return envchange(9 if request == 7 else 10, b'\x00', old) + done(0)
        except sqlite3.Error as ex:
            return error(50000, str(ex)) + done(DONE_ERROR)
        return error(3902, 'The transaction request has no corresponding BEGIN TRANSACTION.') + done(DONE_ERROR)

    def end_transaction(self, verb):
        if self.in_transaction:
            self.in_transaction = False
            self.db.execute(verb)


class Server:
    def __init__(self, data, logins):
        self.data, self.logins = data, logins

    def catalog_path(self, catalog):
        return os.path.join(self.data, re.sub(r'[^\w.-]', '_', catalog) + '.db')

    def prepare(self, catalog, scripts):
        path = self.catalog_path(catalog)
        for suffix in ('', '-wal', '-shm'):
            if os.path.exists(path + suffix):
                os.remove(path + suffix)
        db = open_catalog(path)
        db.execute('PRAGMA journal_mode=WAL')
        for script in scripts:
            with open(script, encoding='utf-8-sig') as f:
                for stmt in statements(f.read()):
                    db.execute(stmt)
        db.close()

    def serve(self, port):
        listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        listener.bind(('127.0.0.1', port))
        listener.listen(64)
        print('SQL Server stand-in listening on 127.0.0.1,%d' % port, flush=True)
        while True:
            sock, _ = listener.accept()
            sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
            threading.Thread(target=Session(self, sock).run, daemon=True).start()


def main():
    parser = argparse.ArgumentParser(description='SQL Server stand-in over SQLite')
    parser.add_argument('--port', type=int, required=True)
    parser.add_argument('--data', required=True, help='folder of the catalogs\' SQLite files')
    parser.add_argument('--login', action='append', default=[], metavar='USER=PASSWORD')
    parser.add_argument('--script', action='append', default=[], metavar='CATALOG=FILE')
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    server = Server(args.data, dict(item.split('=', 1) for item in args.login))
    scripts = {}
    for item in args.script:
        catalog, path = item.split('=', 1)
        scripts.setdefault(catalog, []).append(path)
    for catalog, paths in scripts.items():
        server.prepare(catalog, paths)
    server.serve(args.port)


if __name__ == '__main__':
    main()
