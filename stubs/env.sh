# Stand-in environment, not part of ProctorReady: sourced by stubs/run and by `make test`. It puts
# the stand-ins built into stubs/bin where Mono looks for the Windows libraries (user32.dll as
# libuser32.so on LD_LIBRARY_PATH, System.Management on MONO_PATH, whoami on PATH) and makes the
# simulated PC, the folder STUBS_MACHINE, from the sample in stubs/machine on first use.
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$stubs/bin${MONO_PATH:+:$MONO_PATH}"
export PATH="$stubs/bin:$PATH"
export MONO_IOMAP=all
export STUBS_MACHINE="${STUBS_MACHINE:-$stubs/work}"
# The simulated PC's own AppData: Mono takes %APPDATA% and %LOCALAPPDATA% from these.
export XDG_CONFIG_HOME="$STUBS_MACHINE/AppData/Roaming" XDG_DATA_HOME="$STUBS_MACHINE/AppData/Local"
if [ ! -d "$STUBS_MACHINE" ]; then
    mkdir -p "$STUBS_MACHINE" && cp "$stubs"/machine/*.txt "$STUBS_MACHINE"/
fi
# The route to the internet is asked for the address in the settings; here that is this machine.
settings="$XDG_CONFIG_HOME/ProctorReady/settings.json"
if [ ! -f "$settings" ]; then
    address=$(hostname -I 2>/dev/null | cut -d' ' -f1)
    mkdir -p "$(dirname "$settings")" && echo "{\"InternetAddress\":\"${address:-127.0.0.1}\"}" > "$settings"
fi
