#!/usr/bin/python3
"""Stand-in HTTP server for the outside services the code calls (not the real services).

telemetria.example: the telemetry host of TimeTelemetria's MensagemHelper. It keeps the
messages in memory, keyed by IdLocal:
  POST /registrar        body = Mensagem.AsJSON -> {"ok":true,"msg":"<IdServidor>"}
  GET  /view?cs&sistema=&topico=&identidade=&today -> one JSON object, or a compact array
  GET  /query/sistema, /query/topico -> counts per system / topic
  GET  /teste/guid       -> a new GUID as text
api.servico-dados.example: the data service of MiviRo's TimeCEP and TimeIBPT, answering from
the files in dados/ (a few real-looking CEPs and NCMs):
  GET /cep/{cep}?texto       -> logradouro|complemento|bairro|cidade|estado|ibge
  GET /ibpt/{UF}/{ncm}?texto -> ncm|uf|descricao|nacional|estadual|importados|validade|versao|1|chave
Anything else answers 404. Listens on 127.0.0.1:80 (the host names are mapped there in /etc/hosts).
"""
import json
import os
import re
import sys
import threading
import uuid
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

MENSAGENS = {}
TRAVA = threading.Lock()
CAMPOS = ["IdLocal", "IdServidor", "DataHora", "Topico", "Sistema", "Versao",
          "Identidade", "Tag", "Texto", "Resposta", "Prioridade"]


def texto(v):
    return "" if v is None else str(v)


def telemetria(metodo, caminho, consulta, corpo):
    if metodo == "POST" and caminho == "/registrar":
        try:
            m = json.loads(corpo.decode("utf-8-sig"))
        except ValueError:
            return 400, '{"ok":false,"msg":"JSON inválido"}'
        m["IdServidor"] = str(uuid.uuid4())
        with TRAVA:
            MENSAGENS[m.get("IdLocal") or str(uuid.uuid4())] = m
        return 200, json.dumps({"ok": True, "msg": m["IdServidor"]}, separators=(",", ":"))
    if metodo != "GET":
        return 404, ""
    with TRAVA:
        todas = list(MENSAGENS.values())
    if caminho == "/view":
        filtros = {k: v[0] for k, v in parse_qs(consulta).items() if k in ("sistema", "topico", "identidade")}
        hoje = "today" in parse_qs(consulta, keep_blank_values=True)
        achadas = [m for m in todas
                   if all(texto(m.get(k.capitalize())) == v for k, v in filtros.items())
                   and (not hoje or texto(m.get("DataHora"))[:10] == date.today().isoformat())]
        objetos = [{c.upper(): texto(m.get(c)) for c in CAMPOS} for m in achadas]
        if len(objetos) == 1:
            return 200, json.dumps(objetos[0], separators=(",", ":"), ensure_ascii=False)
        return 200, json.dumps(objetos, separators=(",", ":"), ensure_ascii=False)
    if caminho in ("/query/sistema", "/query/topico"):
        campo = caminho.rsplit("/", 1)[1].capitalize()
        contagem = {}
        for m in todas:
            contagem[texto(m.get(campo))] = contagem.get(texto(m.get(campo)), 0) + 1
        return 200, json.dumps([{campo.upper(): k, "C": str(n)} for k, n in contagem.items()],
                               separators=(",", ":"), ensure_ascii=False)
    if caminho == "/teste/guid":
        return 200, str(uuid.uuid4())
    return 404, ""


DADOS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "dados")


def linhas(nome):
    with open(os.path.join(DADOS, nome), encoding="utf-8") as f:
        return [l.rstrip("\n").split("|") for l in f if l.strip() and not l.startswith("#")]


def servico_dados(metodo, caminho, consulta, corpo):
    partes = caminho.strip().strip("/").split("/")
    if metodo == "GET" and len(partes) == 2 and partes[0] == "cep":
        digitos = re.sub(r"\D", "", partes[1])
        for campos in linhas("cep.txt"):
            if campos[0] == digitos:
                return 200, "|".join(campos[1:])
    if metodo == "GET" and len(partes) == 3 and partes[0] == "ibpt":
        for campos in linhas("ibpt.txt"):
            if campos[1] == partes[1].upper() and campos[0] == partes[2]:
                return 200, "|".join(campos)
    return 404, ""


SERVICOS = {"telemetria.example": telemetria, "api.servico-dados.example": servico_dados}


class Tratador(BaseHTTPRequestHandler):
    def responder(self, metodo):
        partes = urlsplit(self.path)
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        tamanho = int(self.headers.get("Content-Length") or 0)
        corpo = self.rfile.read(tamanho) if tamanho else b""
        servico = SERVICOS.get(host)
        estado, resposta = servico(metodo, partes.path, partes.query, corpo) if servico else (404, "")
        dados = resposta.encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)

    def do_GET(self):
        self.responder("GET")

    def do_POST(self):
        self.responder("POST")

    def log_message(self, formato, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host"), formato % args))


if __name__ == "__main__":
    porta = int(sys.argv[1]) if len(sys.argv) > 1 else 80
    ThreadingHTTPServer(("127.0.0.1", porta), Tratador).serve_forever()
