#!/usr/bin/env python3
"""Stand-in for PELDETEC-App (not the real app).

prepare.sh packs it into each app release as PELDETEC-App.app/Contents/MacOS/PELDETEC-App. It
stays running until stopped, so `pgrep -f PELDETEC-App.app` finds it; on SIGTERM (a normal quit)
it asks service-appstore to shut down, as the app does when it closes.
"""
import signal
import sys
import time
import urllib.request


def quit_app(*_):
    try:
        request = urllib.request.Request("http://localhost:50051", data=b'{"jsonrpc": "2.0", "method": "app_shutdown", "id": "1"}',
                                         headers={"Content-Type": "application/json"})
        urllib.request.urlopen(request, timeout=5).read()
    except OSError:
        pass
    sys.exit(0)


signal.signal(signal.SIGTERM, quit_app)
print("PELDETEC-App running", flush=True)
while True:
    time.sleep(1)
