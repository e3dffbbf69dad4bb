#!/bin/sh
# Stand-in for SelroTro.Engine.exe, the install engine of a release (outside code).
# It copies no real release: it writes a placeholder SelroTro.exe and makes no Windows shell links.
# Usage: SelroTro.Engine.exe <install folder> [--desktop-shortcut] [--start-menu-shortcut]
folder=$1
shift
shortcuts=
for option in "$@"; do
    case $option in
        --desktop-shortcut|--start-menu-shortcut) shortcuts=yes ;;
        *) exit 2 ;;
    esac
done
echo "15|prepare"
mkdir -p "$folder" || exit 3
echo "30|extract"
echo "45|verify"
echo "55|backup"
if [ -f "$folder/SelroTro.exe" ]; then
    cp "$folder/SelroTro.exe" "$folder/SelroTro.exe.bak" || exit 3
fi
echo "60|copy"
read -r go_ahead || exit 4
printf 'SelroTro.exe placeholder written by the stand-in engine\n' > "$folder/SelroTro.exe" || exit 3
echo "85|copy"
if [ -n "$shortcuts" ]; then
    echo "90|shortcuts"
fi
echo "99|finish"
exit 0
