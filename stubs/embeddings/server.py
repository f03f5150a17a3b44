#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible embeddings server (POST /embeddings), used by SemanticSearchService.

The real embeddings service cannot be had here. Each vector is computed from its text: word and
character-trigram counts hashed into a fixed number of dimensions, then normalised, so texts that
share words score closer. Usage: python3 stubs/embeddings/server.py PORT  (binds 127.0.0.1).
"""
import hashlib
import json
import math
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEFAULT_DIMENSIONS = 256


def embed(text, dimensions):
    vector = [0.0] * dimensions
    words = re.findall(r"\w+", text.lower())
    features = words + [w[i:i + 3] for w in words for i in range(max(1, len(w) - 2))]
    for feature in features:
        digest = hashlib.sha256(feature.encode("utf-8")).digest()
        slot = int.from_bytes(digest[:4], "little") % dimensions
        vector[slot] += 1.0 if digest[4] & 1 else -1.0
    norm = math.sqrt(sum(v * v for v in vector)) or 1.0
    return [v / norm for v in vector]


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        # Clients that stream their JSON (no Content-Length) send it chunked.
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length", "0")))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline().strip():
                    pass
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def do_POST(self):
        if self.path.rstrip("/").split("?")[0] != "/embeddings":
            return self.reply(404, {"error": {"message": "not found"}})
        if not self.headers.get("Authorization", "").startswith("Bearer "):
            return self.reply(401, {"error": {"message": "missing api key"}})
        try:
            request = json.loads(self.body())
            inputs = request["input"]
            inputs = [inputs] if isinstance(inputs, str) else list(inputs)
            dimensions = int(request.get("dimensions") or DEFAULT_DIMENSIONS)
        except (ValueError, KeyError, TypeError):
            return self.reply(400, {"error": {"message": "invalid request"}})
        data = [{"object": "embedding", "index": i, "embedding": embed(str(text), dimensions)} for i, text in enumerate(inputs)]
        self.reply(200, {"object": "list", "model": request.get("model"), "data": data})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
