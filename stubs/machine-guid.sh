# Stand-in for the Windows MachineGuid registry value under Mono: writes a random one into Mono's registry (HKLM\SOFTWARE\Microsoft\Cryptography) when none is there.
# Mono keeps HKLM in files under $MONO_REGISTRY_PATH (default /etc/mono/registry): one lower-case folder per key, holding values.xml.
set -e
dir="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/cryptography"
grep -qs 'name="MachineGuid"' "$dir/values.xml" && exit 0
mkdir -p "$dir"
value="<value name=\"MachineGuid\" type=\"string\">$(cat /proc/sys/kernel/random/uuid)</value>"
if [ -f "$dir/values.xml" ]; then sed -i "s#</values>#$value</values>#" "$dir/values.xml"; else echo "<values>$value</values>" > "$dir/values.xml"; fi
