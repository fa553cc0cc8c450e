#!/bin/sh
# System 7000M, panel @PANEL@: start device addressing.
# The configuration is empty here; the panel keeps the one it has.
set -e
PANEL='@PANEL@'
LANGUAGE='@LANGUAGE@'
TIMEZONE='@TIMEZONE@'
DIR=/etc/7000m
mkdir -p "$DIR"
cat > "$DIR/config.new" <<'END_OF_CONFIG'
@CONFIG@
END_OF_CONFIG
if grep -q '[^[:space:]]' "$DIR/config.new"; then
    mv "$DIR/config.new" "$DIR/config.xml"
else
    rm -f "$DIR/config.new"
fi
echo "$LANGUAGE" > "$DIR/language"
echo "$TIMEZONE" > "$DIR/timezone"
echo "addressing $PANEL" > "$DIR/request"
echo "Panel $PANEL: addressing started"
