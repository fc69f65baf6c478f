"""Stand-in for the studio web app (studio.server:app, served by uvicorn): GET /api/settings answers with
JSON and / with a page; anything else is 404."""
import json

PAGE = b"""<!doctype html><title>AI Video Studio</title>
<h1>AI Video Studio</h1><p id="view"></p>
<script>view.textContent = "Page: " + (location.hash || "#/");</script>"""


async def app(scope, receive, send):
    if scope["type"] != "http":
        return
    if scope["path"] == "/api/settings":
        status, kind, body = 200, b"application/json", json.dumps({"language": "en"}).encode()
    elif scope["path"] == "/":
        status, kind, body = 200, b"text/html; charset=utf-8", PAGE
    else:
        status, kind, body = 404, b"text/plain", b"Not found"
    await send({"type": "http.response.start", "status": status, "headers": [(b"content-type", kind)]})
    await send({"type": "http.response.body", "body": body})
