# Stand-in for the update download server: Python's own file server, wrapped in TLS, serving the
# folder given to it on 127.0.0.1:443. Started by update-server.sh.
import functools, http.server, ssl, sys

folder, cert, key = sys.argv[1:4]
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
