#!/usr/bin/env bash
# Installs what is missing, builds the installer and runs it under Mono, one case a job, each in
# its own WINDOWS_ROOT and TMPDIR; ends with the line 'N passed, N failed'.
set -u
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null; then
  { apt-get update && apt-get install -y mono-runtime libmono-system4.0-cil; } || exit 1
fi
# Without a version the tool takes 7.7.0, which fails.
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10 || exit 1
dotnet build -c Release -nologo -v q || exit 1
exe=$PWD/bin/Release/net48/RackSight-IIS-Setup.exe
export PATH="$PWD/stubs:$PWD/.tools:$PATH"

# Makes a new WINDOWS_ROOT and names the places that the install script writes below it.
new_root() {
  root=$(mktemp -d) && mkdir "$root/tmp"
  app="$root/Program Files/PelvoMex/RackSight-Web"
  menu="$root/ProgramData/Microsoft/Windows/Start Menu/Programs/PelvoMex/RackSight IIS Server"
  key="$root/HKLM/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/PelvoMex RackSight IIS Server"
}
install() { WINDOWS_ROOT=$root TMPDIR=$root/tmp mono "$exe" "$@" >>"$root/out" 2>&1; }
no_temp_zip() { ! compgen -G "$root/tmp/RackSight-IIS-*.zip" >/dev/null; }
has_lines() { local file=$1 line; shift; for line; do grep -Fxq -- "$line" "$file" || return 1; done; }

silent_install() {
  new_root && install /silent &&
    [ -f "$app/server.js" ] && [ -f "$app/docs/INSTALL-IIS.md" ] &&
    cmp -s "$exe" "$app/RackSight-IIS-Setup.exe" &&
    has_lines "$app/Start-RackSight-IIS.cmd" 'set HOST=127.0.0.1' 'set PORT=3000' \
      "set RACKSIGHT_DATA_DIR=$root/ProgramData/PelvoMex/RackSight" 'node.exe server.js' &&
    has_lines "$app/Uninstall.cmd" "set \"INSTALL_ROOT=$app\"" "set \"START_MENU=$menu\"" \
      'start "" /b cmd /c "ping 127.0.0.1 -n 3 > nul & rmdir /s /q "%INSTALL_ROOT%""' &&
    has_lines "$menu/RackSight IIS Installation Guide.lnk" "TargetPath=$app/docs/INSTALL-IIS.md" &&
    has_lines "$menu/Run RackSight Server.lnk" "TargetPath=$app/Start-RackSight-IIS.cmd" \
      "WorkingDirectory=$app" &&
    has_lines "$key" 'DisplayVersion=1.1.9' "InstallLocation=$app" "UninstallString=\"$app/Uninstall.cmd\"" &&
    [ -d "$root/ProgramData/PelvoMex/RackSight" ] && [ ! -e "$root/opened.txt" ] && no_temp_zip
}

# The first install takes the other quiet switch in another case, which must not open the guide.
interactive_reinstall() {
  new_root && install /QUIET && [ ! -e "$root/opened.txt" ] && touch "$app/left-over" &&
    install && [ ! -e "$app/left-over" ] && has_lines "$root/opened.txt" "$app/docs/INSTALL-IIS.md"
}

failing_step() {
  new_root && mkdir "$root/Program Files" && touch "$root/Program Files/PelvoMex" &&
    ! install /silent && no_temp_zip
}

passed=0 failed=0
for case in silent_install interactive_reinstall failing_step; do
  if "$case"; then
    passed=$((passed + 1)) && echo "ok: $case"
  else
    failed=$((failed + 1)) && echo "FAILED: $case" && cat "$root/out"
  fi
  rm -rf "$root"
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
