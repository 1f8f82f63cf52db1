#!/usr/bin/env python3
# Üreticinin indirme sitesinin (https://pellelin.com/indir/) yerine geçer: yerel bir noktada CONNECT'i
# karşılar, pellelin.com için kendinden imzalı sertifikayla TLS konuşur ve bir klasörün dosyalarını
# /indir/ altında sunar; olmayan dosyaya 404.
# Kullanım: indirme_sitesi.py NOKTA KLASOR SERTIFIKA ANAHTAR
import http.server, os, ssl, sys

nokta, klasor, sertifika, anahtar = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
baglam = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
baglam.load_cert_chain(sertifika, anahtar)


class Istek(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        self.send_response(200, 'Connection established')
        self.end_headers()
        self.connection = baglam.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile('rb'), self.connection.makefile('wb')
        self.close_connection = False

    def do_GET(self):
        ad = self.path.split('?')[0]
        yol = os.path.join(klasor, os.path.basename(ad))
        if not ad.startswith('/indir/') or not os.path.isfile(yol):
            self.send_error(404)
            return
        with open(yol, 'rb') as f:
            veri = f.read()
        self.send_response(200)
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Content-Length', str(len(veri)))
        self.end_headers()
        self.wfile.write(veri)


http.server.ThreadingHTTPServer(('127.0.0.1', nokta), Istek).serve_forever()
