#!/usr/bin/env python3
"""Stand-in for the phone side of AllaVia's phone upload (the phone's browser page, which these machines lack).

It pairs with a desktop PhoneTransfer through the relay (relay.py, or any relay speaking the same routes) and
uploads one file encrypted the way PhoneCipher expects:
  keys    HKDF-SHA256(master key, 32 bytes, salt = session id (UTF-8), info = "allavia-phone/v1/phone")
          for what the phone sends, ".../desktop" for what it reads back;
  nonce   4 zero bytes + the message sequence as big-endian int64 (1, 2, 3 ... per direction);
  AAD     "allavia-phone/v1|<session>|<direction>|<sequence>";
  message {"seq":n,"cipher":base64(AES-256-GCM ciphertext + 16-byte tag)} around the JSON request
          {"requestId":<guid>,"action":"hello"} then "begin" {fileId,filename,mimeType,length,sha256},
          "chunk" {fileId,offset,bytes(base64)} ... and "finish" {fileId}.
Each decrypted answer ({"requestId","result"}) is printed as one JSON line.

The pairing secrets come from the QR code's address (PhoneStatus.QrUrl): the session id (64 hex), the phone
capability (43 URL-safe characters) and the 32-byte master key (URL-safe base64), read from the address's
fragment as s=, c= and k=; the relay is the address's origin.

  python3 stubs/phone-relay/phone.py --qr URL [--transport ws|http] [--sha256 HEX] FILE

--sha256 replaces the hash sent (to try a wrong hash).
Needs the 'cryptography' package. Exit 0 when the desktop answers the finish with received=true.
"""
import argparse, base64, hashlib, json, os, socket, sys, time, urllib.parse, urllib.request, urllib.error, uuid
import mimetypes, struct

from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.ciphers.aead import AESGCM
from cryptography.hazmat.primitives.kdf.hkdf import HKDF

sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from relay import encode_frame, GUID  # noqa: E402  (WebSocket framing shared with the relay stand-in)

TIMEOUT = 30  # seconds to wait for each of the desktop's answers


def b64url(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def pairing_from_qr(url):
    parsed = urllib.parse.urlsplit(url)
    fields = dict(urllib.parse.parse_qsl(parsed.fragment))

    def pick(name):
        return fields.get(name) or sys.exit(f"the QR address carries no {name}= field: {url}")

    relay = f"{parsed.scheme}://{parsed.netloc}/"
    return relay, pick("s"), pick("c"), pick("k")


class Cipher:
    def __init__(self, master, session):
        if len(master) != 32 or len(session) != 64:
            raise SystemExit("the master key must be 32 bytes and the session id 64 hex characters")
        self.session = session
        self.send_key = self.derive(master, "phone")
        self.read_key = self.derive(master, "desktop")
        self.sent = 0

    def derive(self, master, direction):
        return HKDF(algorithm=hashes.SHA256(), length=32, salt=self.session.encode(),
                    info=("allavia-phone/v1/" + direction).encode()).derive(master)

    @staticmethod
    def nonce(sequence):
        return b"\0" * 4 + struct.pack(">q", sequence)

    def aad(self, direction, sequence):
        return f"allavia-phone/v1|{self.session}|{direction}|{sequence}".encode()

    def encrypt(self, value):
        self.sent += 1
        data = json.dumps(value, separators=(",", ":")).encode()
        sealed = AESGCM(self.send_key).encrypt(self.nonce(self.sent), data, self.aad("phone", self.sent))
        return json.dumps({"seq": self.sent, "cipher": base64.b64encode(sealed).decode()})

    def decrypt(self, envelope):
        document = json.loads(envelope)
        sequence = document["seq"]
        data = AESGCM(self.read_key).decrypt(self.nonce(sequence), base64.b64decode(document["cipher"]),
                                             self.aad("desktop", sequence))
        return sequence, json.loads(data)


class SocketLink:
    """A minimal WebSocket client (text frames, masked as a client must)."""

    def __init__(self, relay, session, cap):
        origin = urllib.parse.urlsplit(relay)
        self.sock = socket.create_connection((origin.hostname, origin.port or 80), timeout=30)
        key = base64.b64encode(os.urandom(16)).decode()
        path = f"/api/sessions/{session}/socket"
        self.sock.sendall((f"GET {path} HTTP/1.1\r\nHost: {origin.netloc}\r\nUpgrade: websocket\r\n"
                           f"Connection: Upgrade\r\nSec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n\r\n").encode())
        self.buffer = b""
        head = self.until(b"\r\n\r\n").decode("latin-1")
        expected = base64.b64encode(hashlib.sha1((key + GUID).encode()).digest()).decode()
        if " 101 " not in head.split("\r\n")[0] or expected not in head:
            raise SystemExit("the relay refused the WebSocket: " + head.split("\r\n")[0])
        self.send(json.dumps({"role": "phone", "cap": cap}))
        answer = json.loads(self.receive())
        print(json.dumps({"relay": answer}), flush=True)
        if answer.get("connected") is not True:
            raise SystemExit("pairing denied by the relay")

    def until(self, marker):
        while marker not in self.buffer:
            chunk = self.sock.recv(65536)
            if not chunk:
                raise SystemExit("the relay closed the connection")
            self.buffer += chunk
        head, self.buffer = self.buffer.split(marker, 1)
        return head

    def exactly(self, count):
        while len(self.buffer) < count:
            chunk = self.sock.recv(65536)
            if not chunk:
                raise SystemExit("the relay closed the connection")
            self.buffer += chunk
        data, self.buffer = self.buffer[:count], self.buffer[count:]
        return data

    def send(self, text):
        self.sock.sendall(encode_frame(0x1, text.encode(), True))

    def receive(self):
        parts = []
        while True:
            first, second = self.exactly(2)
            length = second & 0x7F
            if length == 126:
                length = struct.unpack(">H", self.exactly(2))[0]
            elif length == 127:
                length = struct.unpack(">Q", self.exactly(8))[0]
            payload = self.exactly(length)
            opcode = first & 0x0F
            if opcode == 0x8:
                raise SystemExit("the relay closed the socket")
            if opcode == 0x9:
                self.sock.sendall(encode_frame(0xA, payload, True))
                continue
            if opcode == 0xA:
                continue
            parts.append(payload)
            if first & 0x80:
                return b"".join(parts).decode()

    def exchange(self, envelope, wanted, timeout):
        self.sock.settimeout(timeout)
        self.send(envelope)
        try:
            while True:
                text = self.receive()
                if wanted(text):
                    return text
        except socket.timeout:
            raise SystemExit("no answer from the desktop in time")


class PollLink:
    """The HTTP fallback: POST .../message, then GET .../poll until the answer comes."""

    def __init__(self, relay, session, cap):
        self.base = relay.rstrip("/") + f"/api/sessions/{session}/"
        self.headers = {"Authorization": "Bearer " + cap, "X-GK-Role": "phone"}

    def call(self, method, action, body=None):
        request = urllib.request.Request(self.base + action, data=body, method=method, headers=dict(self.headers))
        if body is not None:
            request.add_header("Content-Type", "application/json")
        try:
            with urllib.request.urlopen(request, timeout=20) as response:
                return response.read().decode()
        except urllib.error.HTTPError as error:
            raise SystemExit(f"relay answered {error.code} to {method} {action}: {error.read().decode()}")

    def exchange(self, envelope, wanted, timeout):
        self.call("POST", "message", envelope.encode())
        deadline = time.time() + timeout
        while time.time() < deadline:
            text = self.call("GET", "poll")
            if text and wanted(text):
                return text
            time.sleep(0.3)
        raise SystemExit("no answer from the desktop in time")


def main():
    parser = argparse.ArgumentParser(description="Phone stand-in: pairs through the relay and uploads one file.")
    parser.add_argument("file")
    parser.add_argument("--qr", required=True)
    parser.add_argument("--transport", choices=("ws", "http"), default="ws")
    parser.add_argument("--sha256")
    options = parser.parse_args()
    relay, session, cap, key = pairing_from_qr(options.qr)
    cipher = Cipher(b64url(key), session)
    data = open(options.file, "rb").read()
    filename = os.path.basename(options.file)
    mime = mimetypes.guess_type(filename)[0] or "application/octet-stream"
    link = SocketLink(relay, session, cap) if options.transport == "ws" else PollLink(relay, session, cap)

    def ask(action, **fields):
        request_id = str(uuid.uuid4())
        envelope = cipher.encrypt({"requestId": request_id, "action": action, **fields})
        sequence = cipher.sent
        answer = {}

        def wanted(text):
            # Only the desktop's answer to this request counts (an earlier answer given again by a poll is skipped).
            try:
                got_sequence, value = cipher.decrypt(text)
            except Exception:
                return False
            if got_sequence != sequence:
                return False
            answer.update(value)
            return True

        link.exchange(envelope, wanted, TIMEOUT)
        if answer.get("requestId") != request_id:
            raise SystemExit("the answer carries another request id")
        print(json.dumps({"action": action, "answer": answer}), flush=True)
        return answer.get("result") or {}

    def field(value, name):
        for key_name, item in value.items():
            if key_name.lower() == name.lower():
                return item
        return None

    hello = ask("hello")
    chunk = field(hello, "chunkBytes") or 256 * 1024
    maximum = field(hello, "maximumFileBytes")
    if maximum is not None and len(data) > maximum:
        print(json.dumps({"note": f"the file is larger than the desktop's {maximum} bytes; sent anyway"}), flush=True)
    file_id = str(uuid.uuid4())
    begun = ask("begin", fileId=file_id, filename=filename, mimeType=mime, length=len(data),
                sha256=options.sha256 or hashlib.sha256(data).hexdigest())
    if field(begun, "error"):
        return 1
    offset = field(begun, "offset") or 0
    while offset < len(data):
        part = data[offset:offset + chunk]
        written = ask("chunk", fileId=file_id, offset=offset, bytes=base64.b64encode(part).decode())
        if field(written, "error"):
            return 1
        offset = field(written, "offset")
    finished = ask("finish", fileId=file_id)
    return 0 if field(finished, "received") is True else 1


if __name__ == "__main__":
    sys.exit(main())
