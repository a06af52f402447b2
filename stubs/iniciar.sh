#!/bin/bash
# Starts every stand-in server the tests and examples talk to (run as root; safe to run twice):
# maps the host names the code names to 127.0.0.1 in /etc/hosts and waits until each answers.
set -e
AQUI="$(cd "$(dirname "$0")" && pwd)"
LOGS=/tmp/stubs-logs
mkdir -p "$LOGS"

for nome in telemetria.example api.servico-dados.example backup-server.example ralnetor.example; do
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
espera 127.0.0.1 80 "HTTP (telemetria, serviço de dados)"

# NTP (UDP 127.0.0.1:123)
if ! pgrep -f "servidor/servidor_ntp.py" >/dev/null; then
  nohup /usr/bin/python3 "$AQUI/servidor/servidor_ntp.py" > "$LOGS/ntp.log" 2>&1 &
  sleep 0.5
fi
# SSH/SFTP (OpenSSH com a configuração de stubs/ssh): usuário backupuser, dono de /Backup/MiviTorUploads
id backupuser >/dev/null 2>&1 || useradd -m -s /bin/bash backupuser
echo 'backupuser:<PASSWORD>' | chpasswd
mkdir -p /Backup/MiviTorUploads
chown -R backupuser /Backup/MiviTorUploads
# usuário Backups do ralnetor.example: a pasta uploads, com uma pasta por cliente
id Backups >/dev/null 2>&1 || useradd --badname -m -s /bin/bash Backups 2>/dev/null || useradd -m -s /bin/bash Backups
echo 'Backups:YOUR_PASSWORD' | chpasswd
mkdir -p ~Backups/uploads
chown Backups ~Backups/uploads
ssh-keygen -A >/dev/null
mkdir -p /run/sshd
if ! (exec 3<>/dev/tcp/127.0.0.1/2221) 2>/dev/null; then
  /usr/sbin/sshd -f "$AQUI/ssh/sshd_config" -E "$LOGS/sshd.log"
fi
espera 127.0.0.1 2221 "SSH"

# FTPS em localhost:21 (certificado para localhost, aceito pelo Mono)
CERT=/etc/stubs-ftps.pem
if [ ! -f "$CERT" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" \
    -keyout /tmp/stubs-ftps.key -out /usr/local/share/ca-certificates/stubs-ftps.crt 2>/dev/null
  cat /usr/local/share/ca-certificates/stubs-ftps.crt /tmp/stubs-ftps.key > "$CERT"
  rm -f /tmp/stubs-ftps.key
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi
mkdir -p /srv/stubs/ftps/clientes
if ! (exec 3<>/dev/tcp/127.0.0.1/21) 2>/dev/null; then
  nohup /usr/bin/python3 "$AQUI/servidor/servidor_ftp.py" 127.0.0.1 21 mitador ftps-stub /srv/stubs/ftps "$CERT" > "$LOGS/ftps.log" 2>&1 &
fi
espera 127.0.0.1 21 "FTPS"
# FTP simples do MiviTor_Uploader em 127.0.0.2:2225
mkdir -p /srv/stubs/ftp/clientes
if ! (exec 3<>/dev/tcp/127.0.0.2/2225) 2>/dev/null; then
  nohup /usr/bin/python3 "$AQUI/servidor/servidor_ftp.py" 127.0.0.2 2225 uploader ftp-stub /srv/stubs/ftp > "$LOGS/ftp.log" 2>&1 &
fi
espera 127.0.0.2 2225 "FTP"
echo "stubs prontos"
