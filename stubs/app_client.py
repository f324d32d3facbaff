#!/usr/bin/env python3
"""Stand-in for the AllaVia desktop app (not in this repository): starts the sidecar, prints its ready
frame, sends each request as a frame and prints each response frame as one JSON line.

Frames are a 4-byte big-endian length, then UTF-8 JSON. A request is {"id","protocolMajor":1,"method","params"}.

  python3 stubs/app_client.py [--sidecar CMD] [REQUEST ...]

REQUEST is `method` optionally followed by a params JSON object, or one JSON object {"method","params"}.
A JSON object that already has "id" or "protocolMajor" is sent exactly as given (to try malformed requests).
Without REQUEST arguments, requests are read from standard input, one a line, in the same forms.
--sidecar takes the command that starts the sidecar (a .dll path is run with dotnet); by default
`dotnet run --project <repo>/003_AllaViaSidecar --no-build`.
"""
import itertools, json, os, shlex, struct, subprocess, sys

REPO = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
IDS = itertools.count(1)


def requests(words):
    """Yields request objects from words: JSON objects, or a method name with optional params JSON."""
    i = 0
    while i < len(words):
        word = words[i].strip()
        i += 1
        if not word:
            continue
        if word.startswith("{"):
            request = json.loads(word)
            if "id" in request or "protocolMajor" in request:
                yield request
                continue
            method, params = request.get("method"), request.get("params", {})
        else:
            method, params = word, {}
            if i < len(words) and words[i].lstrip().startswith("{") and "method" not in json.loads(words[i]):
                params = json.loads(words[i])
                i += 1
        yield {"id": str(next(IDS)), "protocolMajor": 1, "method": method, "params": params}


def stdin_requests():
    for line in sys.stdin:
        line = line.strip()
        yield from requests([line] if line.startswith("{") else line.split(None, 1))


def read_frame(stream):
    header = stream.read(4)
    if len(header) < 4:
        return None
    (length,) = struct.unpack(">i", header)
    payload = stream.read(length)
    if length <= 0 or len(payload) != length:
        raise EOFError("the sidecar closed inside a frame")
    return json.loads(payload.decode("utf-8"))


def main(argv):
    command = ["dotnet", "run", "--project", os.path.join(REPO, "003_AllaViaSidecar"), "--no-build", "--no-launch-profile"]
    if argv[:1] == ["--sidecar"]:
        command = shlex.split(argv[1])
        if len(command) == 1 and command[0].endswith(".dll"):
            command = ["dotnet", command[0]]
        argv = argv[2:]
    env = dict(os.environ, DOTNET_NOLOGO="1", DOTNET_CLI_TELEMETRY_OPTOUT="1", DOTNET_SKIP_FIRST_TIME_EXPERIENCE="1")
    sidecar = subprocess.Popen(command, stdin=subprocess.PIPE, stdout=subprocess.PIPE, env=env)
    ready = read_frame(sidecar.stdout)
    if ready is None:
        print("app_client: the sidecar closed before its ready frame", file=sys.stderr)
        return sidecar.wait() or 1
    print(json.dumps(ready), flush=True)
    failed = False
    for request in requests(argv) if argv else stdin_requests():
        payload = json.dumps(request).encode("utf-8")
        try:
            sidecar.stdin.write(struct.pack(">i", len(payload)) + payload)
            sidecar.stdin.flush()
            response = read_frame(sidecar.stdout)
        except (BrokenPipeError, EOFError):
            response = None
        if response is None:
            print("app_client: the sidecar stopped without answering", file=sys.stderr)
            failed = True
            break
        print(json.dumps(response), flush=True)
    sidecar.stdin.close()
    code = sidecar.wait()
    return code or (1 if failed else 0)


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
