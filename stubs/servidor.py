# Stand-in del servidor web del lanzador y del de estadisticas: sirve stubs/juego/ en 127.0.0.1.
# Puertos 443 (TLS, URL_BASE), 80 (URL_DIRECTA) y 8090 (URL_SENAL). Solo biblioteca estandar.
import hashlib, json, os, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote

AQUI = os.path.dirname(os.path.abspath(__file__))
JUEGO = os.path.join(AQUI, 'juego')
ARCHIVOS = os.path.join(JUEGO, 'archivos')
LOG = os.path.join(AQUI, 'local', 'senales.log')


def manifiesto():
    lista = []
    for raiz, _, nombres in os.walk(ARCHIVOS):
        for n in sorted(nombres):
            completo = os.path.join(raiz, n)
            with open(completo, 'rb') as f:
                datos = f.read()
            a = {'r': os.path.relpath(completo, ARCHIVOS).replace(os.sep, '/'), 't': len(datos),
                 'm': hashlib.md5(datos).hexdigest()}
            if n.lower().endswith('.ini'):
                a['f'] = '1'  # la copia del usuario se conserva
            lista.append(a)
    with open(os.path.join(JUEGO, 'version.txt')) as f:
        version = f.read().strip()
    return json.dumps({'version': version, 'archivos': lista}).encode()


class Pedido(BaseHTTPRequestHandler):
    def do_GET(self):
        partes = urlsplit(self.path)
        ruta = unquote(partes.path)
        if ruta == '/senal':
            with open(LOG, 'a') as f:
                f.write(partes.query + '\n')
            print('senal:', partes.query, flush=True)
            return self.responder(b'ok')
        if ruta == '/juego/manifiesto.json':
            return self.responder(manifiesto())
        for prefijo, carpeta in (('/juego/archivos/', ARCHIVOS), ('/juego/noticias/', os.path.join(JUEGO, 'noticias'))):
            if ruta.startswith(prefijo):
                completo = os.path.realpath(os.path.join(carpeta, ruta[len(prefijo):]))
                if completo.startswith(os.path.realpath(carpeta) + os.sep) and os.path.isfile(completo):
                    with open(completo, 'rb') as f:
                        return self.responder(f.read())
        self.send_error(404)

    def responder(self, datos):
        self.send_response(200)
        self.send_header('Content-Length', str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)


def servir(puerto, contexto=None):
    s = ThreadingHTTPServer(('127.0.0.1', puerto), Pedido)
    if contexto:
        s.socket = contexto.wrap_socket(s.socket, server_side=True)
    threading.Thread(target=s.serve_forever, daemon=True).start()


if __name__ == '__main__':
    os.makedirs(os.path.dirname(LOG), exist_ok=True)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(sys.argv[1], sys.argv[2])
    servir(443, tls)
    servir(80)
    servir(8090)
    print('servidor en 127.0.0.1: 443, 80 y 8090', flush=True)
    threading.Event().wait()
