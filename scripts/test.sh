#!/usr/bin/env bash
# The one command that builds everything and runs every test (README): starts PostgreSQL and
# RabbitMQ on localhost, runs the xunit tests of the solution, then the ServerStatus tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup-services.sh
dotnet test quadavan.sln
bash scripts/test-serverstatus.sh
