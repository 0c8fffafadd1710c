#!/usr/bin/env python3
"""Stand-in for SQL Server, instance VWMSDESERVER, on 127.0.0.1: the SQL Server Resolution Protocol on
UDP 1434 and TDS 7.4 on TCP 1433, as System.Data.SqlClient speaks them. The SQL runs in SQLite, one
in-memory database for each *.sql file beside this one; logins are master's table logins."""
import glob, os, re, socket, socketserver, sqlite3, struct, threading

HOST, PORT, INSTANCE = "127.0.0.1", 1433, "VWMSDESERVER"
COLLATION = bytes([9, 4, 208, 0, 52])  # Latin1_General_CI_AS
VERSION = os.environ.get("VWMSDESERVER_VERSION", "9.00.1399.06")
LOCK = threading.Lock()
DATABASES = {}
for path in glob.glob(os.path.join(os.path.dirname(os.path.abspath(__file__)), "*.sql")):
    DATABASES[os.path.basename(path)[:-4].lower()] = db = sqlite3.connect(":memory:", check_same_thread=False)
    with open(path) as f:
        db.executescript(f.read())
SP_PASSWORD = re.compile(r"\s*EXEC\s+sp_password\s+@loginame\s*=\s*'([^']*)'\s*,\s*@new\s*=\s*'([^']*)'\s*;?\s*$", re.I)


def b_varchar(text, size="<B"):
    return struct.pack(size, len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return struct.pack("<BH", kind, len(body)) + body


def done(status, rows=0):
    return struct.pack("<BHHQ", 0xFD, status, 0, rows)


def error(number, message):
    return token(0xAA, struct.pack("<iBB", number, 1, 16) + b_varchar(message, "<H") + b_varchar(INSTANCE) + b_varchar("") + struct.pack("<i", 1))


def result(cursor):
    """COLMETADATA and ROW tokens of a result set: integer columns as INTN, the rest as NVARCHAR."""
    rows = cursor.fetchall()
    names = [d[0] for d in cursor.description]
    ints = [all(isinstance(r[i], int) for r in rows if r[i] is not None) and any(r[i] is not None for r in rows) for i in range(len(names))]
    out = struct.pack("<BH", 0x81, len(names))
    for name, is_int in zip(names, ints):
        info = b"\x26\x08" if is_int else b"\xe7\x40\x1f" + COLLATION
        out += struct.pack("<IH", 0, 9) + info + b_varchar(name)
    for r in rows:
        out += b"\xd1"
        for value, is_int in zip(r, ints):
            if value is None:
                out += b"\x00" if is_int else b"\xff\xff"
            elif is_int:
                out += struct.pack("<Bq", 8, value)
            else:
                text = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(text)) + text
    return out, len(rows)


class TDS(socketserver.StreamRequestHandler):
    def message(self):
        data = b""
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            data += self.rfile.read(struct.unpack(">H", header[2:4])[0] - 8)
            if header[1] & 1:
                return header[0], data

    def send(self, payload):
        for at in range(0, len(payload), 4088):
            chunk = payload[at:at + 4088]
            self.wfile.write(struct.pack(">BBHHBB", 4, at + 4088 >= len(payload), len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        self.db = None
        while True:
            kind, data = self.message()
            if kind is None:
                return
            with LOCK:
                self.send({18: self.prelogin, 16: self.login, 1: self.batch}.get(kind, lambda d: done(0))(data))

    def prelogin(self, data):
        options = [(0, bytes([9, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        head, body = b"", b""
        for kind, value in options:
            head += struct.pack(">BHH", kind, 5 * len(options) + 1 + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, data):
        def field(at):
            offset, length = struct.unpack_from("<HH", data, at)
            return data[offset:offset + 2 * length]
        user = field(40).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4)) & 0xFF for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or "master"
        if not DATABASES["master"].execute("SELECT 1 FROM logins WHERE lower(name) = lower(?) AND password = ?", (user, password)).fetchone():
            return error(18456, "Login failed for user '%s'." % user) + done(2)
        if database.lower() not in DATABASES:
            return error(4060, "Cannot open database \"%s\" requested by the login. The login failed." % database) + done(2)
        self.db = DATABASES[database.lower()]
        return (token(0xE3, b"\x01" + b_varchar(database) + b_varchar("master"))
                + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
                + token(0xAD, b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("Microsoft SQL Server") + bytes([9, 0, 0, 0]))
                + done(0))

    def batch(self, data):
        sql = data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le")
        parts, statement = [], ""
        for piece in sql.split(";"):
            statement += piece + ";"
            if not sqlite3.complete_statement(statement):
                continue
            statement, text = "", statement
            if not text.strip(" \r\n\t;"):
                continue
            match = SP_PASSWORD.match(text)
            try:
                if match:
                    DATABASES["master"].execute("UPDATE logins SET password = ? WHERE lower(name) = lower(?)", (match.group(2), match.group(1)))
                    parts.append((b"", 0, 0))
                else:
                    cursor = self.db.execute(text)
                    parts.append(result(cursor) + (0x10,) if cursor.description else (b"", max(cursor.rowcount, 0), 0x10))
            except sqlite3.Error as e:
                parts.append((error(8180, str(e)), 0, 2))
                break
        parts = parts or [(b"", 0, 0)]
        return b"".join(body + done(status | (index < len(parts) - 1), rows) for index, (body, rows, status) in enumerate(parts))


class SSRP(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        if data[:1] == b"\x04" and data[1:].rstrip(b"\0").decode(errors="replace").upper() == INSTANCE:
            text = "ServerName;%s;InstanceName;%s;IsClustered;No;Version;%s;tcp;%d;;" % (socket.gethostname(), INSTANCE, VERSION, PORT)
            sock.sendto(b"\x05" + struct.pack("<H", len(text)) + text.encode("ascii"), self.client_address)


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    threading.Thread(target=socketserver.UDPServer((HOST, 1434), SSRP).serve_forever, daemon=True).start()
    socketserver.ThreadingTCPServer((HOST, PORT), TDS).serve_forever()
