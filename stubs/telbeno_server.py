"""Stand-in for the Telbeno web server.
python3 stubs/telbeno_server.py [VCM MinimumVersion, 1.0]"""
import secrets
import sys
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote, urlencode, urlsplit

MINIMUM_VERSION = sys.argv[1] if len(sys.argv) > 1 else "1.0"
BASE = "http://localhost:8585/"
DOCUMENTS = {"410 u.s. 113": ("D-410-113", "Roe v. Wade"), "5 u.s. 137": ("D-5-137", "Marbury v. Madison")}
TITLES = dict(DOCUMENTS.values())
sessions, pins, events, deliveries = {}, {}, [], {}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route({})

    def do_POST(self):
        self.route(dict(parse_qsl(self.rfile.read(int(self.headers["Content-Length"])).decode())))

    def route(self, form):
        url = urlsplit(self.path)
        path, query = url.path.strip("/"), dict(parse_qsl(url.query))
        cookie = SimpleCookie(self.headers.get("Cookie", "")).get("TelbenoSession")
        session = sessions.get(cookie and cookie.value)
        head, _, last = path.rpartition("/")
        if path == "vcm":
            self.send("<Vcm><MinimumVersion>%s</MinimumVersion><UpgradeUrl>%supgrade</UpgradeUrl></Vcm>" % (MINIMUM_VERSION, BASE))
        elif path == "signon" and form.get("user") and form.get("password"):
            token = secrets.token_hex(16)
            sessions[token] = {"user": form["user"], "version": ""}
            self.send("OK", {"Set-Cookie": "TelbenoSession=%s; Path=/" % token})
        elif path == "signinsettings" and session:
            session["version"] = query.get("version", session["version"])
            meta = {"WebId": session["user"], "ribbonPInfo": "Advance", "ribbonWRInfo": "Litigation", "ClientID": "true", "Version": session["version"]}
            self.send("".join('<meta id="%s" content="%s">' % item for item in meta.items()))
        elif path == "clientid":
            self.send('<form action="/clientid/submit"><input name="clientid" value="%s"><input name="rdf" value="%s"><input type="submit">'
                      '</form>' % (query.get("current", ""), query.get("description", "")))
        elif path == "clientid/submit" and "clientid" in query:
            self.send("Client ID saved")
        elif path == "citeddocuments":
            found = {k: DOCUMENTS.get(" ".join(v.lower().split())) for k, v in form.items()}
            self.send(urlencode({k: v[0] for k, v in found.items() if v}, quote_via=quote))
        elif path == "delivery" and "doc" in query:
            number = str(len(deliveries) + 1)
            deliveries[number] = query["doc"], form.get("notes", "")
            self.send(BASE + "delivery/" + number)
        elif head == "delivery" and last in deliveries:
            self.send('<Delivery><File Url="%sfile/%s" Name="%s.txt"/></Delivery>' % (BASE, last, deliveries[last][0]))
        elif head == "file" and last in deliveries:
            document, notes = deliveries[last]
            self.send(TITLES[document] + "\n" + notes)
        elif path == "storage/pins":
            pins[form["id"]] = form["note"]
            self.send("OK")
        elif head == "storage/notes" and last in pins:
            self.send(pins[last])
        elif path == "storage/events":
            if form:
                events.append(urlencode(form, quote_via=quote))
            self.send("\n".join(events))
        else:
            self.send_error(404)

    def send(self, body, headers={}):
        data = body.encode()
        self.send_response(200)
        for header in dict(headers, **{"Content-Length": len(data)}).items():
            self.send_header(*header)
        self.end_headers()
        self.wfile.write(data)


server = ThreadingHTTPServer(("127.0.0.1", 8585), Handler)
print("Serving", BASE, flush=True)
server.serve_forever()
