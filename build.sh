#!/bin/sh
# Builds every part, the stand-ins and the tests into out/; with "test", also runs all tests under mono.
set -e
cd "$(dirname "$0")"
dotnet build DeploymentTools.sln -nologo -v q
for lib in advapi32 msi; do
    gcc -shared -fPIC -O2 -o out/lib$lib.so stubs/native/$lib.c stubs/native/monoreg.c -lcrypt
done
gcc -shared -fPIC -O2 -o out/libkernel32.so stubs/native/kernel32.c
cp out/libadvapi32.so out/DetectorPlugin/
[ "$1" = test ] || exit 0
# The device of 002's tests is this machine: its SSH server on 127.0.0.1, started here when it is not running.
if [ ! -e /run/sshd.pid ] && [ -x /usr/sbin/sshd ]; then
    ssh-keygen -A >/dev/null
    mkdir -p /run/sshd
    /usr/sbin/sshd -o ListenAddress=127.0.0.1
    started_sshd=yes
fi
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
status=0
MONO_IOMAP=all mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" out/Tests.dll -parallel none -noshadow || status=$?
[ -z "$started_sshd" ] || kill "$(cat /run/sshd.pid)"
exit $status
