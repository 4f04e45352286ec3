#!/usr/bin/env python3
# Stands in for Microsoft SQL Server, for the tests and the example of Dorvara.Utilities.Database.
# A TDS 7.4 server on 127.0.0.1 answering System.Data.SqlClient (PRELOGIN without encryption, LOGIN7,
# SQL batches, RPC: sp_executesql and stored procedures, transaction manager requests), keeping its data
# in one SQLite file and rewriting the T-SQL that the library and its tests send into SQLite's dialect.
# Usage: python3 stubs/sqlserver/tds_server.py --port N --data FILE
#   (--port 0 picks a free port; the server prints "listening on 127.0.0.1:N" once it accepts connections)
import argparse, datetime as dt, decimal, itertools, json, os, re, socketserver, sqlite3, struct, uuid
import xml.etree.ElementTree as ET

D = decimal.Decimal
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
EPOCH = dt.datetime(1900, 1, 1)
TXIDS = itertools.count(1)
SPIDS = itertools.count(51)


class TypedValue:  # a value read from a column with a declared type: its kind and raw text
    __slots__ = ('k', 'v')

    def __init__(self, k, v):
        self.k, self.v = k, v


KINDS = {'INT': 'int4', 'INTEGER': 'int4', 'BIGINT': 'int8', 'SMALLINT': 'int2', 'TINYINT': 'int1', 'BIT': 'bit',
         'FLOAT': 'flt8', 'REAL': 'flt4', 'MONEY': 'money', 'SMALLMONEY': 'money', 'DECIMAL': 'dec', 'NUMERIC': 'dec',
         'DATETIME': 'dt8', 'DATETIME2': 'dt8', 'DATE': 'dt8', 'SMALLDATETIME': 'dt4'}
for _n in list(KINDS) + ['NVARCHAR', 'VARCHAR', 'NCHAR', 'CHAR', 'NTEXT', 'TEXT', 'XML', 'UNIQUEIDENTIFIER']:
    sqlite3.register_converter(_n, lambda b, k=KINDS.get(_n, 'str'): TypedValue(k, b))


def declkind(decl):
    m = re.match(r'\s*(\w+)', decl or '')
    return KINDS.get(m.group(1).upper(), 'str') if m else None


def plain(v):
    v = v.v if isinstance(v, TypedValue) else v
    return v.decode('utf-8', 'replace') if isinstance(v, bytes) else v


def sqlv(v):  # a parameter value as SQLite stores it
    if isinstance(v, D):
        return float(v)
    if isinstance(v, dt.datetime):
        return v.strftime('%Y-%m-%d %H:%M:%S.%f')[:-3]
    return v


def todt(v):
    v = plain(v)
    return v if isinstance(v, dt.datetime) else dt.datetime.fromisoformat(str(v).strip())


def pname(n):
    return re.sub(r'[\[\]"]', '', str(n)).split('.')[-1].strip().lower()


class SqlError(Exception):  # an error with SQL Server's own number
    def __init__(self, msg, num):
        Exception.__init__(self, msg)
        self.num = num


class CaseInsensitiveDict(dict):  # T-SQL names are case-insensitive
    def __missing__(self, k):
        for kk, v in self.items():
            if kk.lower() == k.lower():
                return v
        raise KeyError('Must declare the scalar variable "@%s".' % k)


# ---- tokens -------------------------------------------------------------------------------------
def bv(text):
    b = text.encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def usv(text):
    b = text.encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


def envchange(t, new, old):
    body = bytes([t]) + (bv(new) + bv(old) if isinstance(new, str) else bytes([len(new)]) + new + bytes([len(old)]) + old)
    return b'\xe3' + struct.pack('<H', len(body)) + body


def done(tok, status=0, cmd=0, count=0):
    return struct.pack('<BHHQ', tok, status, cmd, count)


def error_tok(msg, num=50000, cls=16):
    body = struct.pack('<iBB', num, 1, cls) + usv(msg[:2000]) + bv('tds_server') + bv('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def error_of(e):  # the ERROR token for an exception: its SQL Server number if it has one
    return error_tok(str(e) or type(e).__name__, getattr(e, 'num', 50000))


META = {'int1': b'\x26\x01', 'int2': b'\x26\x02', 'int4': b'\x26\x04', 'int8': b'\x26\x08', 'bit': b'\x68\x01',
        'flt4': b'\x6d\x04', 'flt8': b'\x6d\x08', 'money': b'\x6e\x08', 'dt4': b'\x6f\x04', 'dt8': b'\x6f\x08',
        'str': b'\xe7\xff\xff' + COLLATION, 'str4k': b'\xe7\x40\x1f' + COLLATION}


def enc(kind, v, scale):
    v = plain(v)
    if kind == 'str4k':
        if v is None:
            return b'\xff\xff'
        b = str(v).encode('utf-16-le')
        return struct.pack('<H', len(b)) + b
    if kind == 'str':  # nvarchar(max): PLP chunks
        if v is None:
            return b'\xff' * 8
        b = str(v).encode('utf-16-le')
        return struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\0\0\0\0'
    if v is None:
        return b'\0'
    if kind[:3] == 'int':
        n = META[kind][1]
        return bytes([n]) + int(D(str(v))).to_bytes(n, 'little', signed=n > 1)
    if kind == 'bit':
        return b'\x01' + bytes([1 if D(str(int(v) if isinstance(v, bool) else v)) else 0])
    if kind[:3] == 'flt':
        return struct.pack('<Bf', 4, float(v)) if kind == 'flt4' else struct.pack('<Bd', 8, float(v))
    if kind == 'money':
        m = int((D(str(v)) * 10000).to_integral_value())
        return struct.pack('<BiI', 8, m >> 32, m & 0xFFFFFFFF)
    if kind == 'dec':
        n = int(D(str(v)).scaleb(scale).to_integral_value())
        return bytes([17, n >= 0]) + abs(n).to_bytes(16, 'little')
    d = todt(v) - EPOCH
    secs = d.seconds + d.microseconds / 1e6
    if kind == 'dt4':
        days, mins = divmod(d.days * 1440 + round(secs / 60), 1440)
        return struct.pack('<BHH', 4, days, mins)
    days, ticks = divmod(d.days * 25920000 + round(secs * 300), 25920000)
    return struct.pack('<BiI', 8, days, ticks)


# ---- requests -----------------------------------------------------------------------------------
class Reader:
    def __init__(self, b, p=0):
        self.b, self.p = b, p

    def take(self, n):
        self.p += n
        return self.b[self.p - n:self.p]

    def u8(self):
        return self.take(1)[0]

    def un(self, f):
        return struct.unpack(f, self.take(struct.calcsize(f)))[0]

    def plp(self):
        if self.un('<Q') == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b''
        while True:
            n = self.un('<I')
            if not n:
                return out
            out += self.take(n)


FIXED = {0x1f: 0, 0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3a: 4, 0x3b: 4, 0x3c: 8, 0x3d: 8, 0x3e: 8, 0x7a: 4, 0x7f: 8}


def rvalue(r):  # TYPE_INFO then the value of an RPC parameter
    t, scale = r.u8(), 0
    if t in FIXED:
        n = FIXED[t]
        if not n:
            return None
    elif t in (0x24, 0x26, 0x68, 0x6d, 0x6e, 0x6f, 0x6a, 0x6c, 0x28, 0x2a):
        if t == 0x2a:
            scale = r.u8()
        elif t != 0x28:
            r.u8()
        if t in (0x6a, 0x6c):
            r.u8()
            scale = r.u8()
        n = r.u8()
        if not n:
            return None
    elif t in (0xa5, 0xa7, 0xad, 0xaf, 0xe7, 0xef, 0x22, 0x23, 0x63, 0xf1):
        if t == 0xf1:  # xml: schema info, then PLP
            if r.u8():
                r.take(r.u8() * 2), r.take(r.u8() * 2), r.take(r.un('<H') * 2)
            raw = r.plp()
        elif t in (0x22, 0x23, 0x63):  # image, text, ntext
            r.un('<i')
            if t != 0x22:
                r.take(5)
            n = r.un('<i')
            raw = None if n == -1 else r.take(n)
        else:
            ml = r.un('<H')
            if t in (0xa7, 0xaf, 0xe7, 0xef):
                r.take(5)
            if ml == 0xFFFF:
                raw = r.plp()
            else:
                n = r.un('<H')
                raw = None if n == 0xFFFF else r.take(n)
        if raw is None:
            return None
        if t in (0xe7, 0xef, 0x63, 0xf1):
            return raw.decode('utf-16-le').lstrip('\ufeff')
        return raw.decode('cp1252') if t in (0xa7, 0xaf, 0x23) else raw
    else:
        raise ValueError('unsupported parameter type 0x%02x' % t)
    raw = r.take(n)
    if t in (0x30, 0x34, 0x38, 0x7f, 0x26):
        return int.from_bytes(raw, 'little', signed=n > 1)
    if t in (0x32, 0x68):
        return int(raw[0] != 0)
    if t in (0x3b, 0x3e, 0x6d):
        return struct.unpack('<f' if n == 4 else '<d', raw)[0]
    if t in (0x3c, 0x7a, 0x6e):
        return D(struct.unpack('<i', raw)[0] if n == 4 else struct.unpack('<i', raw[:4])[0] << 32 | struct.unpack('<I', raw[4:])[0]) / 10000
    if t in (0x3a, 0x3d, 0x6f):
        if n == 4:
            return EPOCH + dt.timedelta(days=struct.unpack('<H', raw[:2])[0], minutes=struct.unpack('<H', raw[2:])[0])
        days, ticks = struct.unpack('<iI', raw)
        return EPOCH + dt.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
    if t in (0x6a, 0x6c):
        v = D(int.from_bytes(raw[1:], 'little')).scaleb(-scale)
        return v if raw[0] else -v
    if t == 0x24:
        return str(uuid.UUID(bytes_le=raw))
    days = int.from_bytes(raw[-3:], 'little')  # date, datetime2
    return dt.datetime(1, 1, 1) + dt.timedelta(days=days, microseconds=int.from_bytes(raw[:-3], 'little') * 10 ** 6 // 10 ** scale)


def parse_rpc(d):
    r, calls = Reader(d, struct.unpack_from('<I', d)[0]), []
    while r.p < len(d):
        n = r.un('<H')
        name = r.un('<H') if n == 0xFFFF else r.take(n * 2).decode('utf-16-le')
        r.un('<H')
        params = []
        while r.p < len(d) and d[r.p] not in (0x80, 0xff):
            pn = r.take(r.u8() * 2).decode('utf-16-le')
            r.u8()
            params.append((pn, sqlv(rvalue(r))))
        r.p += 1
        calls.append((name, params))
    return calls


# ---- T-SQL to SQLite ----------------------------------------------------------------------------
TOK = re.compile(r"N?'(?:[^']|'')*'|\"[^\"]*\"|\[[^\]]*\]|--[^\n]*|/\*.*?\*/|[\w@#$]+|\S", re.S)
STARTS = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'SET', 'RETURN', 'DECLARE', 'CREATE', 'DROP', 'ALTER', 'BACKUP',
          'RESTORE', 'EXEC', 'EXECUTE'}


def split(sql):  # statements: at ';' and where a statement keyword starts a new one (T-SQL needs no ';')
    out, start, depth, words, prev = [], 0, 0, [], ''
    for m in TOK.finditer(sql):
        t = m.group()
        u = t.upper()
        if t.startswith(('--', '/*')):
            continue
        if t == ';' and depth == 0:
            out.append(sql[start:m.start()])
            start, words, prev = m.end(), [], ''
            continue
        depth += (t == '(') - (t == ')')
        if depth == 0 and u in STARTS and words and not (
                prev == 'ON' and u in ('DELETE', 'UPDATE')
                or prev in ('AS', 'UNION', 'ALL', 'EXCEPT', 'INTERSECT') and u == 'SELECT'
                or u == 'SET' and words[0] == 'UPDATE' and 'SET' not in words
                or u == 'SELECT' and words[0] in ('INSERT', 'WITH') and 'SELECT' not in words and 'VALUES' not in words
                or u in ('INSERT', 'UPDATE', 'DELETE') and words[0] == 'WITH' and not STARTS & set(words)
                or u in ('DROP', 'SET') and words[0] == 'ALTER'):
            out.append(sql[start:m.start()])
            start, words = m.start(), []
        if depth == 0:
            words.append(u)
        prev = u
    out.append(sql[start:])
    return [x for x in out if TOK.sub(lambda m: '' if m.group().startswith(('--', '/*')) else m.group(), x).strip()]


VALUE_RE = re.compile(r"((?:[\w\[\]]+\.)*[\w\[\]]+)\.value\s*\(\s*'((?:[^']|'')*)'\s*,\s*'((?:[^']|'')*)'\s*\)", re.I)
MODIFY_RE = re.compile(r"\bSET\s+([\w\[\]]+)\.modify\s*\(\s*'((?:[^']|'')*)'\s*\)", re.I)
PROC_RE = re.compile(r"\s*(?:CREATE|ALTER)(?:\s+OR\s+ALTER)?\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b(.*)$", re.I | re.S)
PARAM_RE = re.compile(r"@(\w+)\s+(?:AS\s+)?\w+(?:\s*\([^)]*\))?(?:\s*=\s*('(?:[^']|'')*'|[^,\s)]+))?", re.I)
SUBS = [(r'\b(?:BIG)?INT\s+(?:NOT\s+NULL\s+)?IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?\s+PRIMARY\s+KEY'
         r'|\b(?:BIG)?INT\s+(?:NOT\s+NULL\s+)?PRIMARY\s+KEY(?:\s+(?:NON)?CLUSTERED)?\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?',
         'INTEGER PRIMARY KEY AUTOINCREMENT'),
        (r'\(\s*MAX\s*\)', ''), (r'\b(?:NON)?CLUSTERED\b', ''), (r'\)\s*ON\s+\[?PRIMARY\]?', ')'),
        (r'(?:\[dbo\]|\bdbo)\.', ''), (r'\bDEFAULT\s+(\w+\s*\(\s*\))', r'DEFAULT (\1)'),
        (r'\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY', 'last_insert_rowid()')]


def xml_rewrite(sql):  # col.value('xquery','type') and SET col.modify('dml') become SQLite functions
    sql = VALUE_RE.sub(lambda m: "xml_value(%s, '%s', '%s')" % m.groups(), sql)

    def mod(m):
        v = re.search(r'sql:variable\("(@\w+)"\)', m.group(2))
        return "SET %s = xml_modify(%s, '%s', %s)" % (m.group(1), m.group(1), m.group(2), v.group(1) if v else 'NULL')
    return MODIFY_RE.sub(mod, sql)


def rewrite(st):
    parts = re.split(r"('(?:[^']|'')*')", st)
    for i in range(0, len(parts), 2):
        for a, b in SUBS:
            parts[i] = re.sub(a, b, parts[i], flags=re.I)
        if i + 1 < len(parts):  # N'...' literals
            parts[i] = re.sub(r'(?<![\w@#$])N$', '', parts[i])
    st = ''.join(parts)
    m = re.match(r'(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*\(?\s*(\d+)\s*\)?', st, re.I)
    return m.group(1) + st[m.end():] + ' LIMIT ' + m.group(2) if m else st


# ---- XML columns (fragments: several root elements) ---------------------------------------------
XQ = r'\(\s*([\w/()]+?)\s*\)\s*\[1\]'


def xparse(x):
    return ET.fromstring('<r>%s</r>' % (x or ''))


def xfind(node, path):
    for p in path.strip('/').split('/'):
        if p and p != 'text()':
            node = next((c for c in node if c.tag == p), None)
            if node is None:
                return None
    return node


def xml_value(x, q, typ):
    if x is None:
        return None
    root = xparse(plain(x))
    m = re.fullmatch(r'\s*if\s*\(\s*%s\s*\)\s*then\s*%s\s*else\s*%s\s*' % (XQ, XQ, XQ), q)
    if m:
        node = xfind(root, m[2]) if xfind(root, m[1]) is not None else xfind(root, m[3])
    else:
        m = re.fullmatch(r'\s*%s\s*' % XQ, q)
        if not m:
            raise ValueError('unsupported XQuery: ' + q)
        node = xfind(root, m[1])
    if node is None:
        return None
    n = re.search(r'\((\d+)\)', typ)
    v = ''.join(node.itertext())
    return v[:int(n.group(1))] if n else v


def xml_modify(x, dml, var):
    if x is None:
        return None
    root = xparse(plain(x))
    m = re.fullmatch(r'\s*insert\s+if\s*\(\s*empty\s*\(\s*%s\s*\)\s*\)\s*then\s+(.+?)\s+else\s*\(\s*\)\s+as\s+last\s+into\s+'
                     r'\(\s*([\w/]*)\s*\)(?:\s*\[1\])?\s*' % XQ, dml, re.S)
    if m:
        target = xfind(root, m[3])
        if xfind(root, m[1]) is None and target is not None:
            c = re.fullmatch(r'element\s+(\w+)\s*\{\s*"(.*)"\s*\}', m[2].strip(), re.S)
            node = ET.fromstring(m[2]) if not c else ET.Element(c[1])
            if c and c[2]:
                node.text = c[2]
            target.append(node)
    else:
        m = re.fullmatch(r'\s*replace\s+value\s+of\s+%s\s+with\s+(?:sql:variable\("@?\w+"\)|"(.*)")\s*' % XQ, dml, re.S)
        if not m:
            raise ValueError('unsupported XML DML: ' + dml)
        node, val = xfind(root, m[1]), var if m[2] is None else m[2]
        if node is not None and node.text:  # like SQL Server: no text node, nothing replaced
            node.text = '' if val is None else str(plain(val))
    return (root.text if root.text and root.text.strip() else '') + ''.join(ET.tostring(c, encoding='unicode') for c in root)


# ---- one client connection ----------------------------------------------------------------------
class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(self.server.data, timeout=10, isolation_level=None, detect_types=sqlite3.PARSE_DECLTYPES)
        for name, n, f in (('xml_value', 3, xml_value), ('xml_modify', 3, xml_modify), ('IDENT_CURRENT', 1, self.ident),
                           ('GETDATE', 0, lambda: sqlv(dt.datetime.now()))):
            self.db.create_function(name, n, f)
        self.db.execute('PRAGMA synchronous=NORMAL')
        self.txd, self.nocount, self.psize, self.dv, self.spid = b'\0' * 8, False, 4096, None, next(SPIDS)
        try:
            while True:
                typ, status, d = self.recv()
                if typ is None:
                    break
                self.out, self.last = bytearray(), None
                if status & 0x18 and typ in (1, 3, 14):
                    self.reset(status & 0x08)
                if typ == 18:
                    self.out += self.prelogin()
                elif typ == 16:
                    self.login(d)
                elif typ == 1:
                    self.batch(d[struct.unpack_from('<I', d)[0]:].decode('utf-16-le'))
                elif typ == 3:
                    self.rpc(d)
                elif typ == 14:
                    self.tm(d)
                elif typ == 6:
                    self.out += done(0xfd, 0x20)
                else:
                    self.out += error_tok('unsupported packet type %d' % typ) + done(0xfd, 2)
                self.send(self.out)
        except (ConnectionError, OSError):
            pass
        finally:
            if self.db.in_transaction:
                self.db.rollback()
            self.db.close()

    def recv(self):
        data, typ, status = b'', None, 0
        while True:
            h = self.readn(8)
            if h is None:
                return None, 0, b''
            t, st, ln = struct.unpack('>BBH', h[:4])
            if typ is None:
                typ, status = t, st
            data += self.readn(ln - 8) or b''
            if st & 1:
                return typ, status, data

    def readn(self, n):
        b = b''
        while len(b) < n:
            c = self.request.recv(n - len(b))
            if not c:
                return None
            b += c
        return b

    def send(self, payload):
        size, pid = self.psize - 8, 1
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for i, c in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack('>BBHHBB', 4, 1 if last else 0, len(c) + 8, self.spid, (pid + i) % 256, 0) + c)

    def prelogin(self):
        opts = [(0, bytes([13, 0, 0x10, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]  # encryption: not supported
        hdr, data, off = b'', b'', 5 * len(opts) + 1
        for t, v in opts:
            hdr += struct.pack('>BHH', t, off + len(data), len(v))
            data += v
        return hdr + b'\xff' + data

    def login(self, d):
        self.psize = min(max(struct.unpack_from('<I', d, 8)[0], 512), 32767)
        ib, cch = struct.unpack_from('<HH', d, 68)
        db = d[ib:ib + 2 * cch].decode('utf-16-le') or 'master'
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + bv('Microsoft SQL Server') + bytes([13, 0, 0x10, 0])
        self.out += envchange(1, db, 'master') + envchange(7, COLLATION, b'') + b'\xad' + struct.pack('<H', len(ack)) + ack
        self.out += envchange(4, str(self.psize), str(self.psize)) + done(0xfd)

    def reset(self, tran):
        if tran and self.db.in_transaction:
            self.db.rollback()
        self.nocount = False
        self.out += envchange(18, b'', b'')

    def ident(self, table):
        try:
            r = self.db.execute('SELECT seq FROM sqlite_sequence WHERE lower(name) = ?', (pname(table),)).fetchone()
        except sqlite3.Error:
            r = None
        return plain(r[0]) if r else None

    def done(self, tok, status, cmd=0, count=0):
        self.last = len(self.out)
        self.out += done(tok, status, cmd, count)

    # -- requests
    def batch(self, sql):
        try:
            self.run(sql, CaseInsensitiveDict(), 0xfd)
        except Exception as e:
            self.out += error_of(e) + done(0xfd, 2)
            return
        if self.last is None:
            self.out += done(0xfd)
        else:
            self.out[self.last + 1] &= 0xFE  # the last DONE ends the response

    def rpc(self, d):
        for name, params in parse_rpc(d):
            nocount = self.nocount
            try:
                n = name if isinstance(name, int) else pname(name)
                if n in (10, 'sp_executesql'):
                    status = self.run(params[0][1], CaseInsensitiveDict((k.lstrip('@'), v) for k, v in params[2:]), 0xff)
                elif n == 'sp_reset_connection':
                    self.reset(True)
                    status = 0
                else:
                    status = self.call(n, params)
                self.out += b'\x79' + struct.pack('<i', int(plain(status) or 0)) + done(0xfe)
            except Exception as e:
                self.out += error_of(e) + done(0xfe, 2)
            self.nocount = nocount

    def tm(self, d):
        r = Reader(d, struct.unpack_from('<I', d)[0])
        req = r.un('<H')
        try:
            if req == 5:
                self.begin()
            elif req in (7, 8):
                r.take(r.u8() * 2)
                if self.db.in_transaction:
                    self.db.execute('COMMIT' if req == 7 else 'ROLLBACK')
                self.out += envchange(9 if req == 7 else 10, b'', self.txd)
                if r.p < len(d) and r.u8() & 1:
                    self.begin()
            else:
                raise ValueError('unsupported transaction request %d' % req)
            self.out += done(0xfd)
        except Exception as e:
            self.out += error_tok(str(e)) + done(0xfd, 2)

    def begin(self):
        self.db.execute('BEGIN')
        self.txd = struct.pack('<Q', next(TXIDS))
        self.out += envchange(8, self.txd, b'')

    # -- statements
    def run(self, sql, params, tok):  # runs a batch or a procedure body; returns the RETURN value
        m = PROC_RE.match(sql)
        if m:
            body = m.group(3).strip()
            b = re.match(r'BEGIN\b(.*)\bEND\s*;?\s*$', body, re.I | re.S)
            self.db.execute('CREATE TABLE IF NOT EXISTS __procs (name PRIMARY KEY, params, body)')
            self.db.execute('INSERT OR REPLACE INTO __procs VALUES (?, ?, ?)',
                         (pname(m.group(1)), json.dumps(PARAM_RE.findall(m.group(2))), b.group(1) if b else body))
            self.done(tok, 1)
            return 0
        for st in split(xml_rewrite(sql)):
            r = self.stmt(st, params, tok)
            if r is not None:
                return r
        return 0

    def call(self, name, params):
        try:
            row = self.db.execute('SELECT params, body FROM __procs WHERE name = ?', (name,)).fetchone()
        except sqlite3.Error:
            row = None
        if not row:
            raise ValueError("Could not find stored procedure '%s'." % name)
        given = {k.lstrip('@').lower(): v for k, v in params if k}
        pos = [v for k, v in params if not k]
        args = CaseInsensitiveDict()
        for i, (p, default) in enumerate(json.loads(plain(row[0]))):
            if p.lower() in given:
                args[p] = given[p.lower()]
            elif i < len(pos):
                args[p] = pos[i]
            elif default:
                args[p] = plain(self.db.execute(rewrite('SELECT ' + default)).fetchone()[0])
            else:
                raise ValueError("Procedure or function '%s' expects parameter '@%s', which was not supplied." % (name, p))
        return self.run(plain(row[1]), args, 0xff)

    def stmt(self, st, params, tok):
        u = st.strip().upper()
        w = u.split(None, 1)[0]
        m = re.match(r'SET\s+NOCOUNT\s+(ON|OFF)$', u)
        if m:
            self.nocount = m.group(1) == 'ON'
            return None
        if w == 'SET' and not u[3:].lstrip().startswith('@'):
            return None  # session options
        if w == 'RETURN':
            expr = st.strip()[6:].strip()
            return plain(self.db.execute(rewrite('SELECT ' + expr), params).fetchone()[0]) if expr else 0
        m = re.match(r'\s*(BACKUP|RESTORE)\s+DATABASE\s+(\S+)\s+(?:TO|FROM)\s+DISK\s*=\s*(.+?)\s*$', st, re.I | re.S)
        if m:
            path = m.group(3)
            path = params[path[1:]] if path.startswith('@') else re.sub(r"^N?'|'$", '', path).replace("''", "'")
            if m.group(1).upper() == 'RESTORE' and not os.path.isfile(path):
                raise SqlError("Cannot open backup device '%s'. Operating system error 2(The system cannot find the file specified.)." % path, 3201)
            other = sqlite3.connect(path)
            (self.db.backup(other) if m.group(1).upper() == 'BACKUP' else other.backup(self.db))
            other.close()
            self.done(tok, 1)
            return None
        m = re.match(r'\s*DROP\s+PROC(?:EDURE)?\s+(?:IF\s+EXISTS\s+)?([\w.\[\]]+)\s*$', st, re.I)
        if m:
            self.db.execute('CREATE TABLE IF NOT EXISTS __procs (name PRIMARY KEY, params, body)')
            self.db.execute('DELETE FROM __procs WHERE name = ?', (pname(m.group(1)),))
            self.done(tok, 1)
            return None
        cur = self.db.execute(rewrite(st), params)
        if cur.description:
            rows = cur.fetchall()
            self.result(cur.description, rows)
            self.done(tok, 1 | (0 if self.nocount else 0x10), 0xc1, len(rows))
        else:
            dml = w in ('INSERT', 'UPDATE', 'DELETE')
            self.done(tok, 1 | (0x10 if dml and not self.nocount else 0), 0xc3 if dml else 0, max(cur.rowcount, 0) if dml else 0)
        return None

    def decls(self):  # declared type of each column name, from every table
        v = self.db.execute('PRAGMA schema_version').fetchone()[0]
        if v != self.dv:
            self.dv, self.dm = v, {}
            for (t,) in self.db.execute("SELECT name FROM sqlite_master WHERE type = 'table'").fetchall():
                for c in self.db.execute('PRAGMA table_info("%s")' % plain(t)).fetchall():
                    self.dm.setdefault(plain(c[1]).lower(), plain(c[2]))
        return self.dm

    def result(self, desc, rows):
        cols, body = [], struct.pack('<H', len(desc))
        for i, dsc in enumerate(desc):
            vals = [r[i] for r in rows]
            nn = [plain(v) for v in vals if v is not None]
            decl = self.decls().get(dsc[0].lower())
            kind = next((v.k for v in vals if isinstance(v, TypedValue)), None)
            if kind is None:
                ks = {'str' if isinstance(v, (str, bytes)) else 'flt8' if isinstance(v, float) else
                      'int4' if -2 ** 31 <= v < 2 ** 31 else 'int8' for v in nn}
                kind = next((k for k in ('str', 'flt8', 'int8', 'int4') if k in ks), None) or declkind(decl) or 'str'
            scale = 0
            if kind == 'dec':
                m = re.search(r',\s*(\d+)', decl or '') if declkind(decl) == 'dec' else None
                scale = int(m.group(1)) if m else min(10, max([0] + [-D(str(v)).as_tuple().exponent for v in nn]))
            if kind == 'str' and all(len(str(v)) <= 4000 for v in nn):
                kind = 'str4k'
            cols.append((kind, scale))
            body += struct.pack('<IH', 0, 1) + (bytes([0x6a, 17, 38, scale]) if kind == 'dec' else META[kind]) + bv(dsc[0][:128])
        self.out += b'\x81' + body
        for r in rows:
            self.out += b'\xd1' + b''.join(enc(k, v, sc) for (k, sc), v in zip(cols, r))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True


def main():
    ap = argparse.ArgumentParser(description='SQL Server stand-in: TDS over SQLite')
    ap.add_argument('--port', type=int, default=1433)
    ap.add_argument('--data', required=True, help='SQLite data file')
    a = ap.parse_args()
    db = sqlite3.connect(a.data)
    db.execute('PRAGMA journal_mode=WAL')
    db.close()
    srv = Server(('127.0.0.1', a.port), Session)
    srv.data = a.data
    print('listening on 127.0.0.1:%d' % srv.server_address[1], flush=True)
    srv.serve_forever()


if __name__ == '__main__':
    main()
