#!/usr/bin/env python3
# Stand-in for a Norvanor device (kiosk), for the test LAN of testlan.sh only.
# It answers each DiscoveryRequest on UDP 1976 with a DiscoveryResponse built from the
# hostname and IPv4 address it is given, and serves a plain page on port 80 of that address.
# Usage: python3 device.py HOSTNAME IPV4
import http.server
import socket
import socketserver
import sys
import threading

SEPARATOR = "\x1f"
PORT = 1976
VERSION = "1.0.0"
hostname, address = sys.argv[1], sys.argv[2]


class Page(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = ("Norvanor device " + hostname + "\n").encode("ascii")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


socketserver.TCPServer.allow_reuse_address = True
web = socketserver.ThreadingTCPServer((address, 80), Page)
threading.Thread(target=web.serve_forever, daemon=True).start()

udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
udp.bind(("", PORT))
while True:
    data, sender = udp.recvfrom(1024)
    fields = data.decode("ascii", "replace").split(SEPARATOR)
    if len(fields) >= 4 and fields[0] == "DiscoveryRequest":
        reply = ["DiscoveryResponse", hostname + ":eth0", VERSION, "Norvanor Device Acknowledgement", address]
        udp.sendto(SEPARATOR.join(reply).encode("ascii"), sender)
