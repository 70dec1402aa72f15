#!/usr/bin/env python3
"""Stand-in, for machines with no internet, for the time sites and for the vendor's
licence server (manag_lic_dbase.asp). Every GET answers 200 with this server's own
Date header. The licence server always refuses: it sends back the fields it received,
then the max-activations message. Run: python3 stubs/license_server.py PORT"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import unquote, urlsplit

REFUSAL = 'THE MAX NUMBER OF ACTIVATIONS HAS EXCEEDED. Please contact your vendor tech support'


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        body = ''
        if url.path == '/manag_lic_dbase/manag_lic_dbase.asp':
            body = '<br>'.join([unquote(field) for field in url.query.split('+')] + [REFUSAL])
        data = body.encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/html')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
print('listening on http://127.0.0.1:%d' % server.server_port, flush=True)
server.serve_forever()
