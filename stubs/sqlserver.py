#!/usr/bin/env python3
"""Stand-in for SQL Server, for running DataModifier where no SQL Server can be had.

It is not SQL Server. It listens on 127.0.0.1 (port 1433 unless an argument names another),
speaks just the TDS 7.4 that the program's SqlClient sends (no TLS), and keeps the rows in
memory while it runs. The tables and their columns (bigint, varchar(n), bit) come from the
CREATE TABLE statements of db/DataModifier.sql, and it answers that file's procedures doing
what each does there: Select<T>, Insert<T>, Update<T> and Delete<T> (by @Original_ID), and
GetNextID, the next number for a table name kept in SequenceNumber.

    python3 stubs/sqlserver.py [port]
"""
import os
import re
import socketserver
import struct
import sys
import threading

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "db", "DataModifier.sql")
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # code page 1252
ENCODING = "cp1252"
PACKET_SIZE = 4096
SEQUENCE_PROCEDURE, SEQUENCE_TABLE = "GetNextID", "SequenceNumber"
SELECT, INSERT, DELETE, UPDATE = 0xC1, 0xC3, 0xC4, 0xC5


def read_schema(path):
    with open(path) as f:
        text = f.read()
    tables = {}
    for name, body in re.findall(r"CREATE TABLE (\w+)\s*\((.*?)\n\)", text, re.S | re.I):
        tables[name] = [(col, kind.lower(), int(size or 0)) for col, kind, size in re.findall(
            r"^\s*(\w+)\s+(bigint|varchar|bit)\b(?:\((\d+)\))?", body, re.M | re.I)]
    procedures = set(re.findall(r"CREATE PROCEDURE (\w+)", text, re.I))
    return tables, procedures


class Database:
    def __init__(self, path):
        self.tables, self.procedures = read_schema(path)
        self.rows = {name: [] for name in self.tables}
        self.lock = threading.Lock()

    def call(self, name, params):
        """Runs a procedure; returns (columns, rows or None, command, count)."""
        with self.lock:
            if name not in self.procedures:
                raise SqlError(2812, "Could not find stored procedure '%s'." % name)
            try:
                return self.run(name, params)
            except KeyError as missing:
                raise SqlError(201, "Procedure or function '%s' expects parameter '@%s', which was "
                                    "not supplied." % (name, missing.args[0]))

    def run(self, name, params):
        if name == SEQUENCE_PROCEDURE:
            return self.next_id(params["TableName"])
        action, table = re.match(r"(Select|Insert|Update|Delete)(\w+)$", name).groups()
        columns, rows = self.tables[table], self.rows[table]
        key = columns[0][0]
        if action == "Select":
            return columns, sorted(rows, key=lambda row: row[0]), SELECT, len(rows)
        if action == "Insert":
            return None, None, INSERT, self.insert(table, [params[col] for col, _, _ in columns])
        found = [row for row in rows if row[0] == params["Original_" + key]]
        for row in found:
            if action == "Update":
                row[:] = [params[col] for col, _, _ in columns]
            else:
                rows.remove(row)
        return None, None, UPDATE if action == "Update" else DELETE, len(found)

    def insert(self, table, row):
        if any(stored[0] == row[0] for stored in self.rows[table]):
            raise SqlError(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key "
                                 "in object '%s'." % table)
        self.rows[table].append(row)
        return 1

    def next_id(self, table_name):
        columns = self.tables[SEQUENCE_TABLE]
        for row in self.rows[SEQUENCE_TABLE]:
            if row[0] == table_name:
                row[1] += 1
                break
        else:
            row = [table_name, 1]
            self.insert(SEQUENCE_TABLE, row)
        return columns[1:], [row[1:]], SELECT, 1


class SqlError(Exception):
    def __init__(self, number, message):
        Exception.__init__(self, message)
        self.number = number


def us_varchar(text, length=struct.Struct("<H")):
    return length.pack(len(text)) + text.encode("utf-16-le")


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(token, status, command=0, count=0):
    return struct.pack("<BHHQ", token, status, command, count)


def type_info(kind, size):
    if kind == "bigint":
        return bytes([0x26, 8])
    if kind == "bit":
        return bytes([0x68, 1])
    return struct.pack("<BH", 0xA7, size) + COLLATION


def value_bytes(kind, value):
    if kind == "varchar":
        if value is None:
            return b"\xff\xff"
        data = value.encode(ENCODING)
        return struct.pack("<H", len(data)) + data
    if value is None:
        return b"\x00"
    return b"\x08" + struct.pack("<q", value) if kind == "bigint" else b"\x01" + bytes([bool(value)])


def result_set(columns, rows):
    out = b"\x81" + struct.pack("<H", len(columns))
    for name, kind, size in columns:
        out += struct.pack("<IH", 0, 0x0009) + type_info(kind, size) + b_varchar(name)
    for row in rows:
        out += b"\xd1" + b"".join(value_bytes(kind, value) for (_, kind, _), value in zip(columns, row))
    return out


def error(number, message):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("stub") + b_varchar("")
    body += struct.pack("<i", 1)
    return b"\xaa" + struct.pack("<H", len(body)) + body


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, count):
        self.pos += count
        return self.data[self.pos - count:self.pos]

    def unpack(self, fmt):
        return struct.unpack_from("<" + fmt, self.take(struct.calcsize("<" + fmt)))

    def text(self, chars):
        return self.take(chars * 2).decode("utf-16-le")


def read_parameter(reader):
    """Reads one RPC parameter: its name without @, and its value."""
    name = reader.text(reader.unpack("B")[0]).lstrip("@")
    kind = reader.unpack("BB")[1]
    if kind in (0x26, 0x68):
        reader.take(1)
        data = reader.take(reader.unpack("B")[0])
        value = int.from_bytes(data, "little", signed=True) if data else None
        return name, bool(value) if kind == 0x68 and value is not None else value
    if kind in (0xA7, 0xE7):
        reader.take(7)
        length = reader.unpack("H")[0]
        if length == 0xFFFF:
            return name, None
        return name, reader.take(length).decode(ENCODING if kind == 0xA7 else "utf-16-le")
    raise SqlError(8016, "The stand-in does not take parameters of type 0x%02X." % kind)


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.format_only = False
        while True:
            message = self.receive()
            if message is None:
                return
            kind, payload = message
            if kind == 0x12:
                self.send(self.prelogin(), 0x04)
            elif kind == 0x10:
                self.send(self.login_ack())
            elif kind == 0x01:
                self.send(self.batch(payload))
            elif kind == 0x03:
                self.send(self.rpc(payload))
            elif kind == 0x06:
                self.send(done(0xFD, 0x20))

    def receive(self):
        kind, payload = None, b""
        while True:
            header = self.read_exactly(8)
            if header is None:
                return None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.read_exactly(length - 8) or b""
            if status & 0x01:
                return kind, payload

    def read_exactly(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, data, kind=0x04):
        chunk = PACKET_SIZE - 8
        parts = [data[i:i + chunk] for i in range(0, len(data), chunk)] or [b""]
        for number, part in enumerate(parts, 1):
            last = number == len(parts)
            self.request.sendall(struct.pack(">BBHHBB", kind, last, len(part) + 8, 0, number % 256, 0) + part)

    def prelogin(self):
        options = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
        offset = len(options) * 5 + 1
        header, body = b"", b""
        for token, value in options:
            header += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return header + b"\xff" + body

    def login_ack(self):
        ack = b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("stub") + bytes([16, 0, 0, 0])
        collation = b"\x07" + bytes([len(COLLATION)]) + COLLATION + b"\x00"
        size = b"\x04" + b_varchar(str(PACKET_SIZE)) + b_varchar(str(PACKET_SIZE))
        return b"".join(bytes([token]) + struct.pack("<H", len(body)) + body
                        for token, body in ((0xAD, ack), (0xE3, collation), (0xE3, size))) + done(0xFD, 0)

    def batch(self, payload):
        text = payload[struct.unpack_from("<I", payload)[0]:].decode("utf-16-le")
        for statement in filter(None, (part.strip().upper() for part in text.split(";"))):
            if statement in ("SET FMTONLY ON", "SET FMTONLY OFF"):
                self.format_only = statement.endswith("ON")
            elif not statement.startswith("SET "):
                return error(156, "The stand-in runs no SQL batches but SET.") + done(0xFD, 0x02)
        return done(0xFD, 0)

    def rpc(self, payload):
        reader = Reader(payload)
        reader.take(struct.unpack_from("<I", payload)[0])
        name = reader.text(reader.unpack("H")[0])
        reader.take(2)
        params = {}
        try:
            while reader.pos < len(payload):
                key, value = read_parameter(reader)
                params[key] = value
            if self.format_only:
                columns = database.tables.get(name[len("Select"):]) if name.startswith("Select") else None
                out = result_set(columns, []) if columns else b""
                out += done(0xFF, 0x01, SELECT)
            else:
                columns, rows, command, count = database.call(name, params)
                out = result_set(columns, rows) if columns else b""
                out += done(0xFF, 0x11, command, count)
        except SqlError as ex:
            out = error(ex.number, str(ex)) + done(0xFF, 0x03)
        return out + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    database = Database(SCHEMA)
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 1433
    with Server(("127.0.0.1", port), Session) as server:
        print("SQL Server stand-in listening on 127.0.0.1:%d" % port, flush=True)
        server.serve_forever()
