#!/usr/bin/env python3
"""Stand-in for the Claude messages API (POST /v1/messages), for `nx ai --provider claude-api`
tries and tests. It is not an AI model: the answer comes from ai_cli_standin.answer() over the
last user message, and the token counts are word counts. Binds 127.0.0.1 only.

Start: python3 stubs/ai/anthropic_messages_standin.py --port 18080 &
Point nx at it: ANTHROPIC_API_KEY=<any> ANTHROPIC_BASE_URL=http://127.0.0.1:18080
"""
import argparse
import itertools
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from ai_cli_standin import answer  # noqa: E402

COUNTER = itertools.count(1)


class Handler(BaseHTTPRequestHandler):
    def _send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _error(self, status, kind, message):
        self._send(status, {"type": "error", "error": {"type": kind, "message": message}})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if self.path != "/v1/messages":
            return self._error(404, "not_found_error", "no such path: %s" % self.path)
        if not (self.headers.get("x-api-key") or "").strip():
            return self._error(401, "authentication_error", "missing x-api-key")
        if not self.headers.get("anthropic-version"):
            return self._error(400, "invalid_request_error", "missing anthropic-version header")
        try:
            body = json.loads(raw.decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            return self._error(400, "invalid_request_error", "body is not JSON")
        users = [m for m in body.get("messages", []) if isinstance(m, dict) and m.get("role") == "user"]
        if not users:
            return self._error(400, "invalid_request_error", "no user message")
        content = users[-1].get("content")
        if isinstance(content, list):
            content = "".join(part.get("text", "") for part in content if isinstance(part, dict))
        prompt = str(content)
        if "STANDIN-FAIL" in prompt:
            return self._error(500, "api_error", "stand-in: failure requested")
        text = answer("claude-api", prompt)
        self._send(200, {
            "id": "msg_standin_%d" % next(COUNTER),
            "type": "message",
            "role": "assistant",
            "model": body.get("model"),
            "content": [{"type": "text", "text": text}],
            "stop_reason": "end_turn",
            "usage": {"input_tokens": len(prompt.split()), "output_tokens": len(text.split())},
        })

    def do_GET(self):
        self._error(404, "not_found_error", "no such path: %s" % self.path)

    def log_message(self, fmt, *args):
        sys.stderr.write("anthropic-standin: %s\n" % (fmt % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18080)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
