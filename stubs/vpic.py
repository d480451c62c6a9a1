#!/usr/bin/env python3
"""Stand-in for NHTSA's vPIC online VIN decoder, for machines without internet.

Serves GET /api/vehicles/DecodeVinValues/<vin>?format=json on 127.0.0.1 with
{"Results": [{...}]} worked out from the VIN: the model year from the 10th character, the maker
from the WMI, the plant country from the first character, and model, series, body class, GVWR,
engine, fuel and transmission from the patterns in vin-patterns.tsv beside this file. What it
can't decode comes back empty, or "Not Applicable" for a trim it has no table for.
Usage: vpic.py [port]  (0 or none: a free port). It prints the port it listens on.
"""
import csv
import datetime
import json
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

YEARS = "ABCDEFGHJKLMNPRSTVWXY123456789"
COUNTRIES = {"1": "UNITED STATES (USA)", "4": "UNITED STATES (USA)", "5": "UNITED STATES (USA)",
             "2": "CANADA", "3": "MEXICO", "J": "JAPAN", "K": "SOUTH KOREA", "S": "UNITED KINGDOM (UK)",
             "V": "FRANCE", "W": "GERMANY", "Y": "SWEDEN", "Z": "ITALY"}
FIELDS = ["Make", "Model", "Series", "BodyClass", "GVWR", "EngineManufacturer", "EngineModel",
          "DisplacementL", "EngineCylinders", "EngineHP", "FuelTypePrimary", "TransmissionStyle"]

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "vin-patterns.tsv"), newline="") as f:
    PATTERNS = [row for row in csv.DictReader((l for l in f if not l.startswith("#")), delimiter="\t")]


def fits(pattern, vin):
    return len(vin) >= len(pattern) and all(p in ("*", v) for p, v in zip(pattern, vin))


def decode(vin):
    vin = vin.strip().upper()
    out = {"VIN": vin, "ModelYear": "", "PlantCountry": "", "Trim": "Not Applicable",
           "ErrorCode": "0", "ErrorText": "0 - VIN decoded clean."}
    out.update({k: "" for k in FIELDS})
    if len(vin) != 17:
        out["ErrorCode"], out["ErrorText"] = "6", "6 - Incomplete VIN"
    # The tenth character runs through a 30-year cycle: the latest year it can be, up to next year.
    if len(vin) >= 10 and vin[9] in YEARS:
        year = 2010 + YEARS.index(vin[9])
        while year > datetime.date.today().year + 1:
            year -= 30
        out["ModelYear"] = str(year)
    out["PlantCountry"] = COUNTRIES.get(vin[:1], "")
    # Longer patterns are more exact, so they are applied last and win.
    for row in sorted((r for r in PATTERNS if fits(r["pattern"], vin)), key=lambda r: len(r["pattern"])):
        out.update({k: row[k] for k in FIELDS if row.get(k)})
    return out


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        prefix = "/api/vehicles/DecodeVinValues/"
        if not url.path.startswith(prefix):
            self.send_error(404)
            return
        vin = urllib.parse.unquote(url.path[len(prefix):])
        body = json.dumps({"Count": 1, "Message": "Results returned successfully",
                           "SearchCriteria": "VIN:" + vin, "Results": [decode(vin)]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("vpic stand-in: " + fmt % args + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
