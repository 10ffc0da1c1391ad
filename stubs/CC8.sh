#!/bin/sh
# Stand-in for the box, the host program that InstallUpdate stops first and starts after OK.
# It only records that it was started: one line in started.log beside this file.
echo "started $*" >> "$(dirname "$0")/started.log"
