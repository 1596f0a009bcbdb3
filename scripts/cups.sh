#!/usr/bin/env bash
# Starts cupsd (when it is not running) and makes a cups-pdf queue "PDF" the default printer.
set -e
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 40); do lpstat -r >/dev/null 2>&1 && break; sleep 0.25; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpadmin -d PDF
