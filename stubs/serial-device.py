#!/usr/bin/env python3
"""Stand-in for the serial device that these machines lack. Usage, as root:
    python3 stubs/serial-device.py COMMAND [ARG...]
Links /dev/ttyV0 and /dev/ttyV1 to two pseudo-terminals; bytes written into the named pipe
/tmp/ttyV0 or /tmp/ttyV1 are sent unchanged on that port. COMMAND runs in a mount namespace
whose /sys/class/tty shows only these two ports, as System.IO.Ports lists them."""
import os
import shutil
import signal
import subprocess
import sys
import tempfile
import threading
import tty


def send(fifo, master):
    while True:
        data = os.read(fifo, 4096)
        while data:
            data = data[os.write(master, data):]


sys_tty = tempfile.mkdtemp()
made = []
try:
    for name in ('ttyV0', 'ttyV1'):
        master, slave = os.openpty()
        tty.setraw(slave)
        os.makedirs(f'{sys_tty}/{name}/device/tty')
        os.symlink(os.ttyname(slave), f'/dev/{name}')
        made.append(f'/dev/{name}')
        os.mkfifo(f'/tmp/{name}')
        made.append(f'/tmp/{name}')
        # Opened for writing too, so that the pipe stays open between one writer and the next.
        fifo = os.open(f'/tmp/{name}', os.O_RDWR)
        threading.Thread(target=send, args=(fifo, master), daemon=True).start()
    command = subprocess.Popen(['unshare', '-m', 'sh', '-c',
                                'mount --bind "$0" /sys/class/tty && exec "$@"', sys_tty]
                               + sys.argv[1:])
    for stop in (signal.SIGINT, signal.SIGTERM, signal.SIGHUP):
        signal.signal(stop, lambda *_: command.terminate())
    code = command.wait()
finally:
    for path in made:
        os.remove(path)
    shutil.rmtree(sys_tty)
sys.exit(code if code >= 0 else 128 - code)
