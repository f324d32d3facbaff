#!/usr/bin/env python3
"""Stand-in for the phone-upload relay service (a server these machines lack). Python standard library only.

It relays opaque text messages, per session, between the desktop (AllaVia's PhoneTransfer) and a phone,
speaking the routes PhoneTransfer uses against its trial endpoint http://127.0.0.1:8787/
(ALLAVIA_TEST_HOOKS=1 ALLAVIA_TEST_PHONE_ENDPOINT=http://127.0.0.1:8787/):

  POST /api/sessions            body {"version":1,"desktop":sha256hex(desktop cap),"phone":sha256hex(phone cap)}
                                (Authorization: Bearer <desktop cap>, X-GK-Role: desktop)
                                -> 201 {"version":1,"id":<64 lowercase hex>,"expires":<unix ms>}
                                   400 bad body, 403 bearer not the desktop capability, 409 capability reused,
                                   429 too many open sessions
  GET  /api/sessions/{id}/socket   WebSocket. First text frame {"role":"desktop"|"phone","cap":<capability>};
                                answer {"connected":true} or {"connected":false}.
                                After that every text frame goes to the other side.
  GET  /api/sessions/{id}/poll     (Bearer <cap>, X-GK-Role: <role>) the oldest message waiting for that role,
                                or an empty body. It stays at the head, and is given again, until the
                                same role posts its next message (its answer) — then it is dropped.
  POST /api/sessions/{id}/message  (Bearer, X-GK-Role) the body goes to the other side (its socket, or its
                                poll queue). 413 over 512 KiB.

The capability of each role is checked against the SHA-256 hash the desktop registered; a session past its
expiry (30 minutes) answers 410, an unknown one 404. Each session allows 10000 relayed messages; past that
the answer is 429 {"error":"SessionRequestLimit"} (over the socket, that frame). At most 20 sessions are open.

  python3 stubs/phone-relay/relay.py [--port 8787]
Prints "listening http://127.0.0.1:PORT/" once ready; logs one line per request on stderr.
"""
import argparse, asyncio, base64, hashlib, json, os, re, secrets, struct, sys, time

MAX_MESSAGE = 512 * 1024
TTL_MINUTES, REQUEST_LIMIT, MAX_SESSIONS = 30, 10000, 20
GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
HEX64 = re.compile(r"^[0-9a-f]{64}$")
ROLES = ("desktop", "phone")


def log(text):
    print(time.strftime("%H:%M:%S ") + text, file=sys.stderr, flush=True)


def other(role):
    return "phone" if role == "desktop" else "desktop"


def sha(text):
    return hashlib.sha256(text.encode("utf-8")).hexdigest()


# ---- WebSocket frames (RFC 6455), shared with phone.py -------------------------------------------------
def encode_frame(opcode, payload, mask):
    head = bytearray([0x80 | opcode])
    length = len(payload)
    bit = 0x80 if mask else 0
    if length < 126:
        head.append(bit | length)
    elif length < 65536:
        head.append(bit | 126)
        head += struct.pack(">H", length)
    else:
        head.append(bit | 127)
        head += struct.pack(">Q", length)
    if mask:
        key = os.urandom(4)
        head += key
        payload = bytes(b ^ key[i % 4] for i, b in enumerate(payload))
    return bytes(head) + payload


async def read_frame(reader):
    """Returns (fin, opcode, payload) of one frame, unmasking when masked."""
    first, second = await reader.readexactly(2)
    length = second & 0x7F
    if length == 126:
        length = struct.unpack(">H", await reader.readexactly(2))[0]
    elif length == 127:
        length = struct.unpack(">Q", await reader.readexactly(8))[0]
    if length > MAX_MESSAGE + 1024:
        raise ValueError("frame too large")
    key = await reader.readexactly(4) if second & 0x80 else None
    payload = await reader.readexactly(length)
    if key:
        payload = bytes(b ^ key[i % 4] for i, b in enumerate(payload))
    return bool(first & 0x80), first & 0x0F, payload


async def read_message(reader, writer, mask):
    """One whole text message (joined from its frames); answers pings; None on close."""
    parts, kind = [], None
    while True:
        fin, opcode, payload = await read_frame(reader)
        if opcode == 0x8:
            return None
        if opcode == 0x9:
            writer.write(encode_frame(0xA, payload, mask))
            await writer.drain()
            continue
        if opcode == 0xA:
            continue
        if opcode in (0x1, 0x2):
            kind = opcode
        parts.append(payload)
        if sum(map(len, parts)) > MAX_MESSAGE:
            raise ValueError("message too large")
        if fin:
            if kind != 0x1:
                raise ValueError("binary message")
            return b"".join(parts).decode("utf-8")


# ---- sessions ------------------------------------------------------------------------------------------
class Session:
    def __init__(self, sid, hashes, expires):
        self.id = sid
        self.hashes = hashes                       # role -> sha256 hex of its capability
        self.expires = expires                     # unix seconds
        self.queues = {r: [] for r in ROLES}       # messages waiting for each role's poll
        self.delivered = {r: False for r in ROLES} # head of the queue already handed to a poll
        self.sockets = {}                          # role -> (writer, lock)
        self.count = 0


class Relay:
    def __init__(self):
        self.sessions = {}
        self.registered = set()                    # capability hashes ever registered (no reuse)

    def live(self):
        now = time.time()
        for sid in [s for s, v in self.sessions.items() if v.expires <= now]:
            del self.sessions[sid]
        return self.sessions

    def authorize(self, session, role, cap):
        return role in ROLES and cap is not None and secrets.compare_digest(sha(cap), session.hashes[role])

    async def deliver(self, session, role, text):
        """Sends to `role`'s socket when it has one, else queues for its poll."""
        target = session.sockets.get(role)
        if target:
            writer, lock = target
            try:
                async with lock:
                    writer.write(encode_frame(0x1, text.encode("utf-8"), False))
                    await writer.drain()
                return
            except (ConnectionError, RuntimeError):
                session.sockets.pop(role, None)
        session.queues[role].append(text)

    def take_request(self, session):
        session.count += 1
        return session.count <= REQUEST_LIMIT

    # -- HTTP ---------------------------------------------------------------------------------------
    async def handle(self, reader, writer):
        try:
            while True:
                line = await reader.readline()
                if not line:
                    return
                method, target, _ = line.decode("latin-1").rstrip("\r\n").split(" ", 2)
                headers = {}
                while True:
                    h = (await reader.readline()).decode("latin-1").rstrip("\r\n")
                    if not h:
                        break
                    name, _, value = h.partition(":")
                    headers[name.strip().lower()] = value.strip()
                body = b""
                if headers.get("transfer-encoding", "").lower() == "chunked":
                    while True:
                        size = int((await reader.readline()).split(b";")[0], 16)
                        if size == 0:
                            await reader.readline()
                            break
                        if len(body) + size > MAX_MESSAGE + 4096:
                            await self.reply(writer, 413, {"error": "MessageTooLarge"})
                            return
                        body += await reader.readexactly(size)
                        await reader.readline()
                elif "content-length" in headers:
                    length = int(headers["content-length"])
                    if length > MAX_MESSAGE + 4096:
                        await self.reply(writer, 413, {"error": "MessageTooLarge"})
                        return
                    body = await reader.readexactly(length)
                path = target.split("?", 1)[0]
                if headers.get("upgrade", "").lower() == "websocket":
                    await self.socket(path, headers, reader, writer)
                    return
                status = await self.route(method, path, headers, body, writer)
                log(f"{method} {path} -> {status}")
                if headers.get("connection", "").lower() == "close":
                    return
        except (asyncio.IncompleteReadError, ConnectionError, ValueError) as error:
            log(f"connection ended: {error!r}")
        finally:
            try:
                writer.close()
            except Exception:
                pass

    async def reply(self, writer, status, value, content_type="application/json"):
        reasons = {200: "OK", 201: "Created", 400: "Bad Request", 403: "Forbidden", 404: "Not Found",
                   405: "Method Not Allowed", 409: "Conflict", 410: "Gone", 413: "Payload Too Large",
                   429: "Too Many Requests"}
        data = value if isinstance(value, bytes) else json.dumps(value).encode("utf-8")
        head = f"HTTP/1.1 {status} {reasons.get(status, 'Status')}\r\nContent-Length: {len(data)}\r\n"
        if data:
            head += f"Content-Type: {content_type}\r\n"
        head += "Cache-Control: no-store\r\n\r\n"
        writer.write(head.encode("latin-1") + data)
        await writer.drain()
        return status

    def bearer(self, headers):
        auth = headers.get("authorization", "")
        return auth[7:].strip() if auth.lower().startswith("bearer ") else None

    async def route(self, method, path, headers, body, writer):
        parts = [p for p in path.split("/") if p]
        role = headers.get("x-gk-role", "").lower()
        cap = self.bearer(headers)
        if parts == ["api", "sessions"]:
            if method != "POST":
                return await self.reply(writer, 405, {"error": "MethodNotAllowed"})
            try:
                request = json.loads(body.decode("utf-8"))
                hashes = {r: request[r] for r in ROLES}
                valid = request.get("version") == 1 and all(isinstance(h, str) and HEX64.match(h) for h in hashes.values()) \
                    and hashes["desktop"] != hashes["phone"]
            except (ValueError, KeyError, TypeError, AttributeError):
                valid = False
            if not valid:
                return await self.reply(writer, 400, {"error": "InvalidSession"})
            if role != "desktop" or cap is None or sha(cap) != hashes["desktop"]:
                return await self.reply(writer, 403, {"error": "Forbidden"})
            if hashes["desktop"] in self.registered or hashes["phone"] in self.registered:
                return await self.reply(writer, 409, {"error": "CapabilityReused"})
            if len(self.live()) >= MAX_SESSIONS:
                return await self.reply(writer, 429, {"error": "TooManySessions"})
            self.registered.update(hashes.values())
            sid = secrets.token_hex(32)
            expires = time.time() + TTL_MINUTES * 60
            self.sessions[sid] = Session(sid, hashes, expires)
            log(f"session {sid[:12]}… created, expires in {TTL_MINUTES} min"
                + (" (license enclosed)" if isinstance(request.get("license"), str) else ""))
            return await self.reply(writer, 201, {"version": 1, "id": sid, "expires": int(expires * 1000)})
        if len(parts) < 3 or parts[:2] != ["api", "sessions"] or not HEX64.match(parts[2]) or len(parts) > 4:
            return await self.reply(writer, 404, {"error": "NotFound"})
        session = self.sessions.get(parts[2])
        if session is None:
            return await self.reply(writer, 404, {"error": "UnknownSession"})
        if session.expires <= time.time():
            return await self.reply(writer, 410, {"error": "SessionExpired"})
        if not self.authorize(session, role, cap):
            return await self.reply(writer, 403, {"error": "Forbidden"})
        action = parts[3] if len(parts) == 4 else None
        if action == "poll" and method == "GET":
            queue = session.queues[role]
            if not queue:
                return await self.reply(writer, 200, b"", "text/plain")
            session.delivered[role] = True
            return await self.reply(writer, 200, queue[0].encode("utf-8"))
        if action == "message" and method == "POST":
            if len(body) > MAX_MESSAGE:
                return await self.reply(writer, 413, {"error": "MessageTooLarge"})
            try:
                text = body.decode("utf-8")
            except UnicodeDecodeError:
                return await self.reply(writer, 400, {"error": "NotText"})
            if not text:
                return await self.reply(writer, 400, {"error": "EmptyMessage"})
            if not self.take_request(session):
                return await self.reply(writer, 429, {"error": "SessionRequestLimit"})
            # The sender's answer settles the message it was last handed by poll.
            if session.delivered[role] and session.queues[role]:
                session.queues[role].pop(0)
            session.delivered[role] = False
            await self.deliver(session, other(role), text)
            return await self.reply(writer, 200, {"relayed": len(text)})
        return await self.reply(writer, 405 if action in ("poll", "message", "socket") else 404, {"error": "NotFound"})

    # -- WebSocket ----------------------------------------------------------------------------------
    async def socket(self, path, headers, reader, writer):
        parts = [p for p in path.split("/") if p]
        session = self.sessions.get(parts[2]) if len(parts) == 4 and parts[:2] == ["api", "sessions"] \
            and parts[3] == "socket" else None
        key = headers.get("sec-websocket-key")
        if session is None or not key:
            await self.reply(writer, 404, {"error": "UnknownSession"})
            return
        if session.expires <= time.time():
            await self.reply(writer, 410, {"error": "SessionExpired"})
            return
        accept = base64.b64encode(hashlib.sha1((key + GUID).encode()).digest()).decode()
        writer.write(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                      f"Sec-WebSocket-Accept: {accept}\r\n\r\n").encode("latin-1"))
        await writer.drain()
        lock = asyncio.Lock()

        async def send(value):
            async with lock:
                writer.write(encode_frame(0x1, json.dumps(value).encode("utf-8"), False))
                await writer.drain()

        try:
            hello = json.loads(await asyncio.wait_for(read_message(reader, writer, False), 10) or "null")
        except (ValueError, asyncio.TimeoutError):
            hello = None
        role = hello.get("role") if isinstance(hello, dict) else None
        cap = hello.get("cap") if isinstance(hello, dict) else None
        if not self.authorize(session, role, cap if isinstance(cap, str) else None):
            log(f"socket {session.id[:12]}… pairing denied for role {role!r}")
            await send({"connected": False})
            writer.write(encode_frame(0x8, struct.pack(">H", 1008), False))
            return
        previous = session.sockets.get(role)
        if previous:
            try:
                previous[0].close()
            except Exception:
                pass
        session.sockets[role] = (writer, lock)
        log(f"socket {session.id[:12]}… {role} connected")
        await send({"connected": True})
        # Messages queued for this role while it had no socket go out now, oldest first.
        waiting, session.queues[role] = session.queues[role], []
        session.delivered[role] = False
        for text in waiting:
            async with lock:
                writer.write(encode_frame(0x1, text.encode("utf-8"), False))
            await writer.drain()
        try:
            while True:
                text = await read_message(reader, writer, False)
                if text is None:
                    break
                if not self.take_request(session):
                    await send({"error": "SessionRequestLimit"})
                    continue
                log(f"socket {session.id[:12]}… {role} -> {other(role)} ({len(text)} chars)")
                await self.deliver(session, other(role), text)
        except (asyncio.IncompleteReadError, ConnectionError, ValueError) as error:
            log(f"socket {session.id[:12]}… {role} ended: {error!r}")
        finally:
            if session.sockets.get(role, (None,))[0] is writer:
                del session.sockets[role]
            log(f"socket {session.id[:12]}… {role} closed")


async def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--port", type=int, default=8787)
    options = parser.parse_args()
    relay = Relay()
    server = await asyncio.start_server(relay.handle, "127.0.0.1", options.port, limit=MAX_MESSAGE + 8192)
    port = server.sockets[0].getsockname()[1]
    print(f"listening http://127.0.0.1:{port}/", flush=True)
    async with server:
        await server.serve_forever()


if __name__ == "__main__":
    try:
        asyncio.run(main())
    except KeyboardInterrupt:
        pass
