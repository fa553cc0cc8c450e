#!/bin/sh
# System 7000M, panel @PANEL@: load the configuration.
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
echo "load $PANEL" > "$DIR/request"
echo "Panel $PANEL: configuration loaded"
