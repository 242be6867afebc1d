#!/bin/bash
# Builds SupportApp, the newer build of it that the stand-in offers as an update, and the stand-in
# server; starts the stand-in, then SupportApp with the settings of stubs/SupportApp.exe.config.
# Arguments go to SupportApp (/minimized). When SupportApp has ended, Ctrl+C stops the stand-in.
set -e
cd "$(dirname "$0")/.."
dotnet build -nologo -v q stubs/StubServer.csproj -o stubs/bin/server
dotnet build -nologo -v q src/SupportApp/SupportApp.csproj -p:Version=1.0.1.0 -o stubs/bin/server/update
rm -rf bin/app
dotnet build -nologo -v q src/SupportApp/SupportApp.csproj -o bin/app
cp stubs/SupportApp.exe.config bin/app/
# The host's part: every Windows has the Run key that start at logon writes to; Mono's registry
# lacks it until it is made.
csharp -e 'Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");' > /dev/null
mono stubs/bin/server/StubServer.exe &
sleep 2
mono bin/app/SupportApp.exe "$@"
wait
