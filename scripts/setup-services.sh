#!/usr/bin/env bash
# Installs (Debian packages) and starts the local services the programs and tests use:
# PostgreSQL in place of SQL Server, RabbitMQ for the IPC between the web host and the services.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v rabbitmq-server >/dev/null || need+=(rabbitmq-server)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq "${need[@]}" >/dev/null
fi
ver=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$ver" main start 2>/dev/null || true
for i in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='quadavan'\"" | grep -q 1 ||
  su postgres -c "psql -c \"CREATE ROLE quadavan LOGIN SUPERUSER PASSWORD 'quadavan'\""
rabbitmqctl status >/dev/null 2>&1 || (rabbitmq-server -detached >/dev/null 2>&1 || service rabbitmq-server start)
for i in $(seq 60); do rabbitmqctl status >/dev/null 2>&1 && break; sleep 1; done
