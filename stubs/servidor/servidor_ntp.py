#!/usr/bin/python3
"""Stand-in NTP server (not a real time source): answers each 48-byte client packet on
127.0.0.1:123 with this machine's current UTC time in the transmit timestamp (bytes 40-47)."""
import socket
import struct
import time

DESDE_1900 = 2208988800  # seconds from 1900-01-01 to 1970-01-01

s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
s.bind(("127.0.0.1", 123))
while True:
    dados, origem = s.recvfrom(1024)
    if len(dados) < 48:
        continue
    agora = time.time() + DESDE_1900
    segundos = int(agora)
    fracao = int((agora - segundos) * 2 ** 32)
    resposta = bytearray(48)
    resposta[0] = 0x1C  # LI 0, versão 3, modo 4 (servidor)
    resposta[1] = 2     # stratum
    resposta[24:32] = dados[40:48]  # originate = transmit do cliente
    resposta[32:40] = struct.pack("!II", segundos, fracao)
    resposta[40:48] = struct.pack("!II", segundos, fracao)
    s.sendto(bytes(resposta), origem)
