#!/usr/bin/env python3
"""A stand-in for SQL Server, for DxbClient's tests and tries: it is not SQL Server.

It listens on 127.0.0.1 at the port it is given, speaks the part of TDS 7.4 that SqlClient sends
for DxbClient's SQL Server paths, and hands each statement to SQLite (the database file it is
given), one SQLite connection per client connection, so each bridge has its own transaction.
T-SQL that SQLite also reads passes as it is; SET, @@trancount, FOR XML RAW/AUTO, the bulk copy's
queries and its bulk load are answered here, and prepared statements (sp_prepexec, sp_execute,
sp_unprepare) are kept by handle for the client connection.

    python3 stubs/tds_sqlite.py PORT DATABASE_FILE
"""
import datetime
import decimal
import re
import socketserver
import sqlite3
import struct
import sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET_SIZE = 4096
SELECT_CMD = 0xC1
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10

# TYPE_INFO codes
INTN, BITN, FLTN, DECIMALN, NUMERICN, DATETIMN = 0x26, 0x68, 0x6D, 0x6A, 0x6C, 0x6F
NVARCHAR, BIGVARBIN, NTEXT = 0xE7, 0xA5, 0x63
# fixed length types SqlClient sends for columns that are not nullable, as (type, size, fixed)
FIXED = {0x30: (INTN, 1), 0x34: (INTN, 2), 0x38: (INTN, 4), 0x7F: (INTN, 8), 0x32: (BITN, 1),
         0x3E: (FLTN, 8), 0x3D: (DATETIMN, 8)}

SET_OPTION = re.compile(r"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\b\s*;?", re.I)
FROM_TABLE = re.compile(r"\bFROM\s+\[?(\w+)\]?", re.I)
FOR_XML = re.compile(r"\s+FOR\s+XML\s+(RAW|AUTO)\s*(?:,\s*ROOT\s*\(\s*'([^']*)'\s*\))?\s*;?\s*$", re.I)
COLLATIONS = re.compile(r"^exec\s+\S*sp_tablecollations_100\s+N'(.*)'$", re.I | re.S)
INSERT_BULK = re.compile(r"^insert\s+bulk\s+(\S+)", re.I)


def ucs2(text):
    return text.encode("utf-16-le")


def b_varchar(text):
    return bytes([len(text)]) + ucs2(text)


def us_varchar(text):
    return struct.pack("<H", len(text)) + ucs2(text)


def token(code, body):
    return bytes([code]) + struct.pack("<H", len(body)) + body


def done(code, status, count=None, cmd=0):
    if count is not None:
        status |= DONE_COUNT
    return struct.pack("<BHHQ", code, status, cmd, count or 0)


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("tds_sqlite") + b_varchar("") + struct.pack("<i", 1)
    return token(0xAA, body)


def return_value(name, handle):
    """The RETURNVALUE token of an int output parameter, as sp_prepexec sends its handle back."""
    return b"\xac" + struct.pack("<H", 0) + b_varchar(name) + struct.pack("<BIHBBBi", 0x01, 0, 0x01, INTN, 4, 4, handle)


def env_change(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


class Reader:
    """Reads TDS values from a message."""

    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        part = self.data[self.pos:self.pos + n]
        self.pos += n
        return part

    def unpack(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def b_varchar(self):
        return self.take(self.unpack("B") * 2).decode("utf-16-le")

    def plp(self):
        if self.unpack("Q") == 0xFFFFFFFFFFFFFFFF:
            return None
        chunks = []
        while True:
            size = self.unpack("I")
            if size == 0:
                return b"".join(chunks)
            chunks.append(self.take(size))

    def type_info(self):
        code = self.unpack("B")
        if code in FIXED:
            return FIXED[code] + (True,)
        if code in (INTN, BITN, FLTN, DATETIMN):
            return (code, self.unpack("B"))
        if code in (DECIMALN, NUMERICN):
            return (code, self.unpack("B"), self.unpack("B"), self.unpack("B"))
        if code == NVARCHAR:
            size = self.unpack("H")
            self.take(5)
            return (code, size)
        if code == BIGVARBIN:
            return (code, self.unpack("H"))
        raise ValueError("type 0x%02x is not served by the stand-in" % code)

    def value(self, info):
        code = info[0]
        if code in (NVARCHAR, BIGVARBIN):
            if info[1] == 0xFFFF:
                raw = self.plp()
            else:
                size = self.unpack("H")
                raw = None if size == 0xFFFF else self.take(size)
            if raw is None or code == BIGVARBIN:
                return raw
            return raw.decode("utf-16-le")
        size = info[1] if info[-1] is True else self.unpack("B")
        if size == 0:
            return None
        raw = self.take(size)
        if code == INTN:
            return int.from_bytes(raw, "little", signed=True)
        if code == BITN:
            return raw[0]
        if code == FLTN:
            return struct.unpack("<d" if size == 8 else "<f", raw)[0]
        if code in (DECIMALN, NUMERICN):
            number = decimal.Decimal(int.from_bytes(raw[1:], "little")).scaleb(-info[3])
            return str(number if raw[0] else -number)
        days, ticks = struct.unpack("<iI", raw)
        moment = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
        return moment.isoformat(" ", "milliseconds")


class Column:
    """A result column: its name, its TDS type from a declared SQLite type or from the values."""

    def __init__(self, name, declared, values, base=None):
        self.name, self.base = name, base
        self.key, self.nullable = False, True
        declared = (declared or "").upper()
        size = re.search(r"\((\d+)\s*(?:,\s*(\d+))?\)", declared)
        if not declared:
            sample = next((v for v in values if v is not None), "")
            declared = {int: "BIGINT" if any(isinstance(v, int) and abs(v) >= 2 ** 31 for v in values) else "INT",
                        float: "FLOAT", bytes: "VARBINARY"}.get(type(sample), "NVARCHAR")
        if "BIGINT" in declared:
            self.info = (INTN, 8)
        elif "SMALLINT" in declared:
            self.info = (INTN, 2)
        elif "TINYINT" in declared:
            self.info = (INTN, 1)
        elif "INT" in declared:
            self.info = (INTN, 4)
        elif "BIT" in declared or "BOOL" in declared:
            self.info = (BITN, 1)
        elif "DEC" in declared or "NUMERIC" in declared or "MONEY" in declared:
            precision = int(size.group(1)) if size else 18
            scale = int(size.group(2) or 0) if size else (4 if "MONEY" in declared else 0)
            self.info = (DECIMALN, 17, precision, scale)
        elif "FLOA" in declared or "REAL" in declared or "DOUB" in declared:
            self.info = (FLTN, 8)
        elif "DATE" in declared or "TIME" in declared:
            self.info = (DATETIMN, 8)
        elif "BIN" in declared or "BLOB" in declared:
            self.info = (BIGVARBIN, min(int(size.group(1)), 8000) if size else 8000)
        else:
            self.info = (NVARCHAR, min(int(size.group(1)) * 2, 8000) if size else 8000)

    def metadata(self):
        code = self.info[0]
        flags = (0x01 if self.nullable else 0) | (0x08 if self.base else 0)
        out = struct.pack("<IHB", 0, flags, code)
        if code in (NVARCHAR, BIGVARBIN):
            out += struct.pack("<H", self.info[1]) + (COLLATION if code == NVARCHAR else b"")
        elif code == DECIMALN:
            out += bytes(self.info[1:])
        elif code == NTEXT:
            out += struct.pack("<i", 0x7FFFFFFF) + COLLATION + b"\x00"
        else:
            out += bytes([self.info[1]])
        return out + b_varchar(self.name)

    def encode(self, value):
        data = self.encode_nullable(value)
        # SqlClient reads a column that is not nullable as its fixed length type, with no length.
        if not self.nullable and self.info[0] in (INTN, BITN, FLTN, DATETIMN):
            return data[1:]
        return data

    def encode_nullable(self, value):
        code = self.info[0]
        if code == NTEXT:
            data = ucs2(value)
            return b"\x10" + bytes(16) + bytes(8) + struct.pack("<i", len(data)) + data
        if code in (NVARCHAR, BIGVARBIN):
            if value is None:
                return b"\xff\xff"
            data = value if code == BIGVARBIN else ucs2(str(value))
            return struct.pack("<H", len(data)) + data
        if value is None:
            return b"\x00"
        if code == INTN:
            return bytes([self.info[1]]) + int(value).to_bytes(self.info[1], "little", signed=True)
        if code == BITN:
            return b"\x01" + bytes([1 if value else 0])
        if code == FLTN:
            return b"\x08" + struct.pack("<d", float(value))
        if code == DECIMALN:
            number = int(decimal.Decimal(str(value)).scaleb(self.info[3]).to_integral_value())
            return b"\x11" + bytes([number >= 0]) + abs(number).to_bytes(16, "little")
        moment = datetime.datetime.fromisoformat(str(value))
        delta = moment - datetime.datetime(1900, 1, 1)
        ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
        return b"\x08" + struct.pack("<iI", delta.days, ticks)


class Session(socketserver.BaseRequestHandler):
    """One client connection: its SQLite connection, transaction and SET options."""

    def setup(self):
        self.db = sqlite3.connect(self.server.database, isolation_level=None, timeout=10)
        self.fmt_only = self.browse = False
        self.bulk_table = None
        self.transaction = 0
        self.prepared, self.last_handle = {}, 0

    def finish(self):
        self.db.close()

    def read_message(self):
        kind, status, payload = None, 0, b""
        while not status & 0x01:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            if payload == b"" and status & 0x18:
                self.reset()
            payload += self.recv_exact(length - 8)
        return kind, payload

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                return None
            data += part
        return data

    def send(self, data):
        chunks = [data[i:i + PACKET_SIZE - 8] for i in range(0, len(data), PACKET_SIZE - 8)] or [b""]
        for number, chunk in enumerate(chunks):
            last = number == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

    def reset(self):
        if self.db.in_transaction:
            self.db.rollback()
        self.fmt_only = self.browse = False

    def handle(self):
        handlers = {0x12: self.prelogin, 0x10: self.login, 0x01: self.batch, 0x03: self.rpc,
                    0x0E: self.transaction_request, 0x07: self.bulk_load, 0x06: self.attention}
        while True:
            kind, payload = self.read_message()
            if kind is None:
                return
            self.send(handlers[kind](payload))

    def prelogin(self, payload):
        options = [(0, bytes([11, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, bytes(4)), (4, b"\x00")]
        offset, head, body = 5 * len(options) + 1, b"", b""
        for number, value in options:
            head += struct.pack(">BHH", number, offset + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, payload):
        ack = token(0xAD, b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("tds_sqlite") + bytes([11, 0, 0, 0]))
        return (env_change(7, bytes([5]) + COLLATION, b"\x00")
                + env_change(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                + ack + done(0xFD, 0))

    def attention(self, payload):
        return done(0xFD, 0x20)

    def transaction_request(self, payload):
        request = Reader(payload, struct.unpack("<I", payload[:4])[0]).unpack("H")
        if request == 5:
            if not self.db.in_transaction:
                self.db.execute("BEGIN")
            self.transaction += 1
            return env_change(8, b"\x08" + struct.pack("<Q", self.transaction), b"\x00") + done(0xFD, 0)
        if self.db.in_transaction:
            self.db.execute("COMMIT" if request == 7 else "ROLLBACK")
        return env_change(9 if request == 7 else 10, b"\x00", b"\x08" + struct.pack("<Q", self.transaction)) + done(0xFD, 0)

    def batch(self, payload):
        text = payload[struct.unpack("<I", payload[:4])[0]:].decode("utf-16-le")
        return self.statements(text, {}, 0xFD, 0)[0] or done(0xFD, 0)

    def statements(self, text, parameters, done_code, last_status):
        """Runs each statement of the text; returns the tokens and whether all ran."""
        statements, start = [], 0
        for option in SET_OPTION.finditer(text):
            statements += split(text[start:option.start()]) + [option.group(0)]
            start = option.end()
        statements += split(text[start:])
        out = b""
        for number, statement in enumerate(statements):
            status = DONE_MORE if number < len(statements) - 1 else last_status
            try:
                out += self.statement(statement, parameters, done_code, status)
            except (sqlite3.Error, ValueError) as failure:
                return out + error(str(failure)) + done(done_code, DONE_ERROR), False
        return out, True

    def rpc(self, payload):
        reader = Reader(payload, struct.unpack("<I", payload[:4])[0])
        out = b""
        while reader.pos < len(payload):
            name_length = reader.unpack("H")
            procedure = reader.unpack("H") if name_length == 0xFFFF else reader.take(name_length * 2).decode("utf-16-le")
            reader.unpack("H")
            values = []
            while reader.pos < len(payload) and payload[reader.pos] not in (0xFF, 0xFE, 0x80):
                name = reader.b_varchar()
                reader.unpack("B")
                values.append((name, reader.value(reader.type_info())))
            last = reader.pos >= len(payload)
            reader.pos += 1
            # sp_execute (12) and sp_unprepare (15) name a handle that sp_prepexec (13) gave out.
            handle = values[0][1] if procedure in (12, 15) else None
            if procedure in (12, 15) and handle not in self.prepared:
                return out + error("handle %s is not prepared" % handle) + done(0xFE, DONE_ERROR)
            text, returned = None, b""
            if procedure in (10, "sp_executesql"):
                text, values = values[0][1], values[2:]
            elif procedure == 13:
                self.last_handle += 1
                self.prepared[self.last_handle] = text = values[2][1]
                returned = return_value(values[0][0], self.last_handle)
                values = values[3:]
            elif procedure == 12:
                text, values = self.prepared[handle], values[1:]
            elif procedure == 15:
                del self.prepared[handle]
            else:
                return out + error("procedure %s is not served by the stand-in" % procedure) + done(0xFE, DONE_ERROR)
            if text is not None:
                parameters = {name.lstrip("@"): value for name, value in values}
                # As in a procedure, SET options inside the statement end with the call; a prepared
                # statement runs its own again each time.
                options = (self.fmt_only, self.browse)
                tokens, ran = self.statements(text, parameters, 0xFF, 0)
                self.fmt_only, self.browse = options
                out += tokens
                if not ran:
                    return out + done(0xFE, DONE_ERROR)
            out += returned + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0 if last else DONE_MORE)
        return out

    def statement(self, sql, parameters, done_code, status):
        option = SET_OPTION.fullmatch(sql)
        if option:
            setattr(self, "fmt_only" if option.group(1).upper() == "FMTONLY" else "browse", option.group(2).upper() == "ON")
            return done(done_code, status)
        if re.match(r"^SET\b", sql, re.I):
            return done(done_code, status)
        if re.fullmatch(r"select\s+@@trancount", sql, re.I):
            column = Column("", "INT", [])
            return self.result([column], [(1 if self.db.in_transaction else 0,)], done_code, status)
        collations = COLLATIONS.match(sql)
        if collations:
            return self.collations(collations.group(1), done_code, status)
        bulk = INSERT_BULK.match(sql)
        if bulk:
            self.bulk_table = bulk.group(1)
            return done(done_code, status)
        xml = FOR_XML.search(sql)
        if xml:
            return self.for_xml(sql[:xml.start()], parameters, xml.group(1).upper(), xml.group(2), done_code, status)
        cursor = self.db.execute(sql, parameters)
        if cursor.description is None:
            return done(done_code, status, cursor.rowcount if cursor.rowcount >= 0 else None)
        rows = [] if self.fmt_only else cursor.fetchall()
        table = FROM_TABLE.search(sql)
        return self.result(self.columns(cursor.description, rows, table.group(1) if table else None), rows, done_code, status, table)

    def table_info(self, table):
        return {row[1].lower(): row for row in self.db.execute("PRAGMA table_info(%s)" % table)}

    def columns(self, description, rows, table):
        info = self.table_info(table) if table else {}
        columns = []
        for index, described in enumerate(description):
            known = info.get(described[0].lower())
            columns.append(Column(described[0], known[2] if known else None, [row[index] for row in rows], table if known else None))
            columns[-1].key = bool(known and known[5])
            columns[-1].nullable = not (known and (known[3] or known[5]))
        return columns

    def result(self, columns, rows, done_code, status, table=None):
        out = b"\x81" + struct.pack("<H", len(columns)) + b"".join(c.metadata() for c in columns)
        if self.browse and table:
            out += token(0xA4, b"\x01" + us_varchar(table.group(1)))
            info = b""
            for index, column in enumerate(columns):
                flags = (0x08 if column.key else 0) | (0 if column.base else 0x04)
                info += bytes([index + 1, 1 if column.base else 0, flags])
            out += token(0xA5, info)
        for row in rows:
            out += b"\xd1" + b"".join(c.encode(v) for c, v in zip(columns, row))
        return out + done(done_code, status, len(rows), SELECT_CMD)

    def collations(self, name, done_code, status):
        table = name.replace("''", "'").split(".")[-1].strip("[]")
        rows = [(row[0] + 1, row[1], None, None) for row in self.db.execute("PRAGMA table_info(%s)" % table)]
        columns = [Column("colid", "INT", []), Column("name", "NVARCHAR(128)", []),
                   Column("tds_collation", "VARBINARY(5)", []), Column("collation_name", "NVARCHAR(128)", [])]
        return self.result(columns, rows, done_code, status)

    def for_xml(self, sql, parameters, mode, root, done_code, status):
        cursor = self.db.execute(sql, parameters)
        names = [d[0] for d in cursor.description]
        table = FROM_TABLE.search(sql)
        element = table.group(1) if mode == "AUTO" and table else "row"
        xml = ""
        for row in cursor.fetchall():
            attributes = "".join(' %s="%s"' % (n, escape(v)) for n, v in zip(names, row) if v is not None)
            xml += "<%s%s/>" % (element, attributes)
        if root is not None:
            xml = "<%s>%s</%s>" % (root or "root", xml, root or "root")
        column = Column("XML_F52E2B61-18A1-11d1-B105-00805F49916B", None, [])
        column.info = (NTEXT,)
        return self.result([column], [(xml,)], done_code, status)

    def bulk_load(self, payload):
        reader = Reader(payload)
        if reader.unpack("B") != 0x81:
            raise ValueError("bulk load without column metadata")
        names, types = [], []
        for _ in range(reader.unpack("H")):
            reader.take(6)
            types.append(reader.type_info())
            names.append(reader.b_varchar())
        sql = "INSERT INTO %s (%s) VALUES (%s)" % (self.bulk_table, ", ".join("[%s]" % n for n in names), ", ".join("?" * len(names)))
        count = 0
        try:
            while reader.unpack("B") == 0xD1:
                self.db.execute(sql, [reader.value(t) for t in types])
                count += 1
        except sqlite3.Error as failure:
            return error(str(failure)) + done(0xFD, DONE_ERROR)
        return done(0xFD, 0, count)


def split(text):
    """Splits SQL text into its statements, as SQLite reads them."""
    statements, current = [], ""
    for piece in text.split(";"):
        current += piece + ";"
        if sqlite3.complete_statement(current):
            statements.append(current.strip().rstrip(";").strip())
            current = ""
    statements.append(current.strip().rstrip(";").strip())
    return [s for s in statements if s]


def escape(value):
    text = value.hex().upper() if isinstance(value, bytes) else str(value)
    return text.replace("&", "&amp;").replace("<", "&lt;").replace('"', "&quot;")


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Session)
    server.database = sys.argv[2]
    server.serve_forever()
