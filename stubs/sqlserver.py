#!/usr/bin/env python3
"""Stand-in for SQL Server: speaks enough TDS for SqlConnection.Open and
SqlCommand.ExecuteNonQuery, and runs each SQL batch on a SQLite file.
Usage: sqlserver.py PORT DBFILE"""
import socket, sqlite3, struct, sys


def read(conn):  # one message: (type, data), or None when the client has gone
    data, status = b'', 0
    while not status & 1:
        head = conn.recv(8, socket.MSG_WAITALL)
        if len(head) < 8:
            return None
        kind, status, length = struct.unpack('>BBH', head[:4])
        data += conn.recv(length - 8, socket.MSG_WAITALL)
    return kind, data


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16le')


def done(status, rows=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, rows)


def answer(kind, data, db):
    if kind == 0x12:  # pre-login: VERSION, and ENCRYPTION 2 (not supported)
        return bytes.fromhex('00000b00060100110001ff') + bytes(6) + b'\2'
    if kind == 0x10:  # login
        return token(0xAD, bytes.fromhex('0174000004') + b_varchar('sqlite') + bytes(4)) + done(0)
    sql = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16le')  # after ALL_HEADERS
    before = db.total_changes
    try:
        db.executescript(sql)
    except sqlite3.Error as error:
        text = str(error)
        return token(0xAA, struct.pack('<IBBH', 50000, 1, 16, len(text)) + text.encode('utf-16le')
                     + b_varchar('') + b_varchar('') + bytes(4)) + done(2)
    rows = db.total_changes - before
    return done(0x10, rows) if rows else done(0)


server = socket.create_server(('127.0.0.1', int(sys.argv[1])))
database = sqlite3.connect(sys.argv[2], isolation_level=None)
while True:
    with server.accept()[0] as conn:
        try:
            while message := read(conn):
                body = answer(*message, database)
                conn.sendall(struct.pack('>BBHHBB', 4, 1, len(body) + 8, 0, 1, 0) + body)
        except OSError:
            pass
