#!/usr/bin/env python3
"""Stand-in for the virtual PDF printer, which these machines lack.

"Prints" FILE the way the printer does with the settings that VelbeNo wrote at its start: reads
OutputFile, StartAt and EXE from the program's registry key (Mono keeps it in
~/.mono/registry/CurrentUser/software/<key in lower case>/values.xml), copies FILE to OutputFile
with %d the next free number from StartAt on, and runs the EXE line under mono, %1 being that copy.

    printer.py [--key VelbeNo] FILE
"""
import argparse
import os
import shlex
import shutil
import subprocess
import xml.etree.ElementTree as ET

parser = argparse.ArgumentParser(description="Stand-in for the virtual PDF printer")
parser.add_argument("--key", default="VelbeNo", help="REGISTRY_KEY of the program")
parser.add_argument("file")
args = parser.parse_args()

values_xml = os.path.expanduser("~/.mono/registry/CurrentUser/software/%s/values.xml" % args.key.lower())
settings = {v.get("name"): v.text for v in ET.parse(values_xml).getroot()}

number = int(settings["StartAt"])
while os.path.exists(settings["OutputFile"].replace("%d", str(number))):
    number += 1
output = settings["OutputFile"].replace("%d", str(number))
shutil.copyfile(args.file, output)
subprocess.Popen(["mono"] + shlex.split(settings["EXE"].replace("%1", output)))
