#!/bin/sh
# Stand-in for the license checkout programs (FNP1116Checkout.exe ... TKN1111Checkout.exe,
# FLEXnetCheckout.exe, TOKENnetCheckout.exe, USBKeyCheck.exe), which talk to a license server
# or a USB key that can't be had here. stubs/Install.cs lays it under each of their names.
# It says which program it is and the server lists it was handed, then refuses the checkout.
name=$(basename "$0")
echo "$name: IPASSI_LICENSE_FILE=$IPASSI_LICENSE_FILE MELNOVO_LICENSE_SERVER_LIST=$MELNOVO_LICENSE_SERVER_LIST"
echo "$name: checkout refused: no license server or USB key here" >&2
exit 1
