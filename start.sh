#!/usr/bin/env bash
# Starts the host window with what it needs: Xvfb (when there is no display), RabbitMQ on loopback,
# the back end's replacement (stubs/BackEnd) on http://127.0.0.1:5080/, and the run folder run/
# laid out as the host expects it (its config.json, the stand-in ChatManager / ChatSession programs
# and ObsalinUpdater.exe). `./start.sh services` starts only Xvfb and the broker.
set -e
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -x Xvfb >/dev/null || { Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
fi
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 rabbitmq-server -detached
  for i in $(seq 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 2; done
fi
[ "${1:-}" = services ] && exit 0
dotnet build Backend.slnx -v q --nologo
pkill -f "BackEnd.exe http://127.0.0.1:5080/" || true
mono stubs/BackEnd/bin/Debug/net48/BackEnd.exe http://127.0.0.1:5080/ stubs/BackEnd/data.json > backend.log 2>&1 &
rm -rf run && mkdir -p run/Work run/ChatManager/Bin run/ChatSession/Bin run/ChatSession/Update run/Update
cp -r src/JalteVik/bin/Debug/net48/. run/
cp stubs/ChatManager/bin/Debug/net48/ObsalinChatManager.exe run/ChatManager/Bin/
cp stubs/ChatManager/bin/Debug/net48/ObsalinChatManager.exe run/ChatSession/Bin/ObsalinChatSession.exe
cp -r stubs/Updater/bin/Debug/net48/. run/Update/
cp -r stubs/Updater/bin/Debug/net48/. run/ChatSession/Update/
sed -i "s#\"\.\./#\"$PWD/run/#" run/config.json
cd run/Work
exec mono ../ObsalinHost.exe
