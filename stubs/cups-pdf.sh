#!/bin/sh
# 替身：打印机。CUPS的cups-pdf队列代替真实打印机，每个作业成为打印用户 ~/PDF 下的一个PDF文件。
# 用法：sh stubs/cups-pdf.sh [队列名]，默认队列名 PDF。需要Debian的 cups 和 printer-driver-cups-pdf。
set -e
# 每个作业的文件名带上作业号，免得同名的作业互相覆盖
sed -i 's/^#Label 0$/Label 1/' /etc/cups/cups-pdf.conf
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.2; done
lpadmin -p "${1:-PDF}" -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_noopt.ppd
