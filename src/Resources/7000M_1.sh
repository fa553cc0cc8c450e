#!/bin/sh
# System 7000M, panel @PANEL@: load the configuration through CAN bus 0.
set -e
PANEL='@PANEL@'
LANGUAGE='@LANGUAGE@'
TIMEZONE='@TIMEZONE@'
DIR=/etc/7000m
mkdir -p "$DIR"
cat > "$DIR/config.xml" <<'END_OF_CONFIG'
@CONFIG@
END_OF_CONFIG
echo "$LANGUAGE" > "$DIR/language"
echo "$TIMEZONE" > "$DIR/timezone"
ip link set can0 up type can bitrate 125000 2>/dev/null || true
echo "load-can0 $PANEL" > "$DIR/request"
echo "Panel $PANEL: configuration loaded through can0"
