#!/bin/bash
# Starts every stand-in server the tests and examples talk to (run as root; safe to run twice):
# maps the host names the code names to 127.0.0.1 in /etc/hosts and waits until each answers.
set -e
AQUI="$(cd "$(dirname "$0")" && pwd)"
LOGS=/tmp/stubs-logs
mkdir -p "$LOGS"

for nome in telemetria.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$nome\$" /etc/hosts || echo "127.0.0.1 $nome" >> /etc/hosts
done

espera() { # espera HOST PORTA NOME
  for i in $(seq 1 50); do
    if (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null; then return 0; fi
    sleep 0.2
  done
  echo "stub $3 não respondeu em $1:$2" >&2
  return 1
}

if ! (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null; then
  nohup /usr/bin/python3 "$AQUI/servidor/servidor_http.py" 80 > "$LOGS/http.log" 2>&1 &
fi
espera 127.0.0.1 80 "HTTP (telemetria)"
echo "stubs prontos"
