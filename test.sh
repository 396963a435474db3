#!/usr/bin/env bash
# Builds SmartMail and runs its tests on a clean checkout: builds and loads the stand-ins in
# stubs/, keeps every file the tests write in a temporary folder, then runs the xunit tests.
set -euo pipefail
cd "$(dirname "$0")"

WORK="$(mktemp -d)"
trap 'rm -rf "$WORK"' EXIT

# Windows Credential Manager stand-in (stubs/advapi32).
command -v gcc >/dev/null || { apt-get update -qq && apt-get install -y -qq gcc >/dev/null; }
stubs/advapi32/build.sh
export LD_LIBRARY_PATH="$PWD/stubs/advapi32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export ADVAPI32_CREDENTIAL_FILE="$WORK/credentials"

# AI API stand-in (stubs/ai-api) for both providers.
AI_PORT="${AI_PORT:-18431}"
python3 stubs/ai-api/server.py --port "$AI_PORT" &
AI_PID=$!
trap 'kill $AI_PID 2>/dev/null; rm -rf "$WORK"' EXIT
export AI_API_URL="http://127.0.0.1:$AI_PORT"

# Mail servers (stubs/mailserver): IMAP on 127.0.0.1:143, SMTP on 127.0.0.1:25.
export MAIL_HOST=127.0.0.1 MAIL_USER=piet@example.org MAIL_PASSWORD=geheim-wachtwoord
chmod 755 "$WORK"
stubs/mailserver/start.sh "$WORK/mail"
trap 'stubs/mailserver/start.sh "$WORK/mail" stop; kill $AI_PID 2>/dev/null; rm -rf "$WORK"' EXIT

# LocalApplicationData (database, logs, user profile) points into the temporary folder.
export XDG_DATA_HOME="$WORK/data"
mkdir -p "$XDG_DATA_HOME"

dotnet build SmartMail.slnx -nologo -v q
dotnet test tests/SmartMail.Tests -nologo -v q
