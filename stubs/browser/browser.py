#!/usr/bin/env python3
"""
Stands in for the browser that opens CalneTo's native-messaging host (003_CalneToHost). It starts
the host as a Chromium browser does, with the calling extension's origin as its argument, writes
each message as a native-messaging frame (4-byte little-endian length, then UTF-8 JSON) to the
host's stdin, prints every framed reply, then closes stdin as a closing browser does and prints
the host's exit code.

  python3 stubs/browser/browser.py HOST [--origin ID] [--wait S] MESSAGE...

MESSAGE is a JSON object, or "@bad" for a frame longer than the host accepts.
"""
import argparse, json, struct, subprocess, sys, threading, time

# CalneToExtension.ChromeId in 002_CalneToCore/src/Extension/ExtensionBoard.cs.
CALNETO_ID = "gnhpojlfpbcmdeakbncoafkhfkokcjah"


def replies(out):
    """Prints each frame the host writes until it closes stdout."""
    while (head := out.read(4)) and len(head) == 4:
        print("<-", out.read(struct.unpack("<I", head)[0]).decode(), flush=True)


def main():
    args = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    args.add_argument("host")
    args.add_argument("--origin", default=CALNETO_ID, help="the calling extension's id")
    args.add_argument("--wait", type=float, default=3, help="seconds to read replies before closing stdin")
    args.add_argument("messages", nargs="*")
    a = args.parse_intermixed_args()
    host = subprocess.Popen([a.host, f"chrome-extension://{a.origin}/"], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    reader = threading.Thread(target=replies, args=(host.stdout,))
    reader.start()
    try:
        for message in a.messages:
            body = b"" if message == "@bad" else json.dumps(json.loads(message)).encode()
            print("->", message, flush=True)
            host.stdin.write(struct.pack("<I", 0x7FFFFFFF if message == "@bad" else len(body)) + body)
            host.stdin.flush()
            time.sleep(0.5)
        time.sleep(a.wait)
        host.stdin.close()
    except BrokenPipeError:
        pass  # the host already left
    code = host.wait(timeout=30)
    reader.join()
    print("host exited", code, flush=True)
    return code


if __name__ == "__main__":
    sys.exit(main())
