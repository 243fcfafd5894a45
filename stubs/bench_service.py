#!/usr/bin/env python3
"""Stand-in for the bench's web services (final check, temperature-flange LUT, pressure sensor,
calibration results) on this machine. Answers from the data files in service-data/ and keeps every
posted body as a JSON file in the posted folder. Unknown sizes or PCB ids (meters.json lists the
known ones) get 404, as the real services would answer."""
import argparse
import json
import os
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--data", default=os.path.join(HERE, "service-data"))
    parser.add_argument("--posted", default=os.path.join(HERE, "posted"))
    args = parser.parse_args()
    os.makedirs(args.posted, exist_ok=True)

    def load(*path):
        with open(os.path.join(args.data, *path), encoding="utf-8") as f:
            return json.load(f)

    class Handler(BaseHTTPRequestHandler):
        def answer(self, status, body=None):
            data = json.dumps(body).encode() if body is not None else b""
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            url = urlparse(self.path)
            query = {k: v[0] for k, v in parse_qs(url.query).items()}
            if url.path.endswith("/GetMetersizeProgrammingData"):
                file = os.path.join(args.data, "programming", query.get("MeterSize", "") + ".json")
                return self.answer(200, load(file)) if os.path.isfile(file) else self.answer(404)
            if url.path.endswith("/api/TempFlange/GetLut"):
                rows = [r for r in load("lut.json") if str(r["PcbId"]) == query.get("PcbId")]
                return self.answer(200, rows) if rows else self.answer(404)
            if url.path.endswith("/PressureSensor/Specification"):
                return self.answer(200, load("pressure-spec.json"))
            self.answer(404)

        def do_POST(self):
            url = urlparse(self.path)
            query = {k: v[0] for k, v in parse_qs(url.query).items()}
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")
            if url.path.endswith("/GenesisCalibrationResult"):
                if query.get("PcbId") not in load("meters.json"):
                    return self.answer(404)
                name = "calibration_%s.json" % query.get("PcbId", "")
            elif url.path.endswith("/PressureSensor/Result"):
                name = "pressure_%s_%d.json" % (body.get("pcbId"), time.time() * 1000)
            else:
                return self.answer(404)
            with open(os.path.join(args.posted, name), "w", encoding="utf-8") as f:
                json.dump(body, f, indent=1)
            self.answer(200, True)

    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
