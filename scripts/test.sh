#!/usr/bin/env bash
# The one command that builds everything and runs every test (README): starts PostgreSQL and
# RabbitMQ on localhost, runs the xunit tests of the solution, then the ServerStatus tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup-services.sh
# The app service tests run in a process of their own: each of their bootstraps leaves the services it made
# (report, video) listening on RabbitMQ, which would take the requests of the services' own tests.
dotnet test quadavan.sln --filter "FullyQualifiedName!~quadavan.Tests.Application.&FullyQualifiedName!~quadavan.Tests.Web."
dotnet test quadavan.sln --no-build --filter "FullyQualifiedName~quadavan.Tests.Application."
# So do the web host tests: a firmware store that the services' tests started holds the firmware queue (exclusive to one
# connection) for as long as their process lives, and the firmware store of the web host's embedded comms engine could not take it.
dotnet test quadavan.sln --no-build --filter "FullyQualifiedName~quadavan.Tests.Web."
bash scripts/test-serverstatus.sh
