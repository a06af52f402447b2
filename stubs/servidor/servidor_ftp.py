#!/usr/bin/python3
"""Stand-in FTP / FTPS server (pyftpdlib, Debian's python3-pyftpdlib), not a real host.

servidor_ftp.py HOST PORT USER PASSWORD FOLDER [CERT]
With CERT (a PEM holding certificate and key) it runs explicit FTPS with TLS required on the
control and data connections; without it, plain FTP.
"""
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

host, porta, usuario, senha, pasta = sys.argv[1:6]
autorizador = DummyAuthorizer()
autorizador.add_user(usuario, senha, pasta, perm="elradfmwMT")
if len(sys.argv) > 6:
    tratador = TLS_FTPHandler
    tratador.certfile = sys.argv[6]
    tratador.tls_control_required = True
    tratador.tls_data_required = True
else:
    tratador = FTPHandler
tratador.authorizer = autorizador
tratador.passive_ports = range(30000 + int(porta) % 1000 * 10, 30010 + int(porta) % 1000 * 10)
FTPServer((host, int(porta)), tratador).serve_forever()
