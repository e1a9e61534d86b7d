#!/usr/bin/env bash
# Starts the service with what it needs on this machine: PostgreSQL with the queue's schema, the
# stand-in mail relay and SMTP relay (stubs/MailStandIn), then the service in src/, whose
# appsettings.json points at them. Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/database.sh
dotnet build stubs/MailStandIn
(cd stubs/MailStandIn && exec dotnet bin/Debug/net10.0/MailStandIn.dll) &
standin=$!
trap 'kill $standin' EXIT
cd src && dotnet run
