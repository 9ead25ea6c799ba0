#!/usr/bin/env python3
"""Stand-in for an Exchange 2003/2007 WebDAV server (not Exchange's code): answers what WebDavAdapter and
WebDavHelper send, computed from a mailbox folder (Inbox/ with one .eml file a message; folders are sub-folders),
served at http://127.0.0.1:PORT/exchange/USER/ for one user and password.

Usage: webdav_server.py MAILBOX_DIR PORT USER PASSWORD
"""
import base64, email, email.policy, os, re, secrets, shutil, sys
import xml.etree.ElementTree as ET
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

ROOT, PORT, USER, PASSWORD = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]
PREFIX = "/exchange/%s/" % USER
DAV, HEADER, MAIL, TAG = "DAV:", "urn:schemas:mailheader:", "urn:schemas:httpmail:", "http://schemas.microsoft.com/mapi/proptag/"
for prefix, ns in (("a", DAV), ("h", HEADER), ("m", MAIL), ("t", TAG)):
    ET.register_namespace(prefix, ns)
SESSIONS = set()
IMPORTANCE = {"low": "0", "normal": "1", "high": "2"}


def addresses(header):
    """Exchange's form: "Name" <address>, ..."""
    return ", ".join('"%s" <%s>' % (a.display_name, a.addr_spec) for a in (header.addresses if header else ()))


def attachments(message):
    """(file name, bytes) of each attachment; an attached message is named by its subject."""
    for part in message.iter_attachments():
        if part.get_content_type() == "message/rfc822":
            inner = part.get_payload()[0]
            yield (part.get_filename() or str(inner["subject"]) + ".eml"), inner.as_bytes()
        else:
            yield part.get_filename(), part.get_payload(decode=True)


def props(message, url, wanted):
    """The (namespace, name, value) of each wanted property of a message, its values computed once."""
    sender = message["from"].addresses[0] if message["from"] else None
    body = message.get_body(("html", "plain"))
    mail = {
        "subject": str(message["subject"] or ""),
        "from": addresses(message["from"]), "to": addresses(message["to"]), "cc": addresses(message["cc"]),
        "fromname": sender.display_name if sender else "", "fromemail": sender.addr_spec if sender else "",
        "htmldescription": body.get_content() if body else "",
        "importance": IMPORTANCE.get(str(message["importance"] or "normal").lower(), "1"),
        "hasattachment": "1" if any(attachments(message)) else "0",
    }
    values = {(DAV, "href"): url}
    values.update(((MAIL, name), value) for name, value in mail.items())
    return [(ns, name, values.get((ns, name), str(message[name] or "") if ns == HEADER else "")) for ns, name in wanted]


def multistatus(responses):
    """responses: (href, [(namespace, name, value)]) each."""
    root = ET.Element("{DAV:}multistatus")
    for href, props in responses:
        response = ET.SubElement(root, "{DAV:}response")
        ET.SubElement(response, "{DAV:}href").text = href
        propstat = ET.SubElement(response, "{DAV:}propstat")
        ET.SubElement(propstat, "{DAV:}status").text = "HTTP/1.1 200 OK"
        element = ET.SubElement(propstat, "{DAV:}prop")
        for ns, name, value in props:
            ET.SubElement(element, "{%s}%s" % (ns, name)).text = value
    return 207, ET.tostring(root, encoding="utf-8", xml_declaration=True), "text/xml"


class Handler(BaseHTTPRequestHandler):
    def url(self, path):
        return "http://%s%s%s" % (self.headers.get("Host"), PREFIX, quote(path))

    def local(self, url):
        """The file a URL names under the mailbox folder, repeated slashes read as one, and its message part."""
        path = re.sub("/+", "/", unquote(urlsplit(url).path))
        if not path.startswith(PREFIX):
            return None, None
        path = path[len(PREFIX):].strip("/")
        match = re.match(r"(.*?\.eml)/(.+)$", path)
        return (match.group(1), match.group(2)) if match else (path, None)

    def authorized(self):
        session = SimpleCookie(self.headers.get("Cookie", "")).get("sessionid")
        if session is not None and session.value in SESSIONS:
            return True
        kind, _, value = self.headers.get("Authorization", "").partition(" ")
        user, _, password = base64.b64decode(value or "").decode().partition(":") if kind == "Basic" else ("", "", "")
        return user.split("\\")[-1] == USER and password == PASSWORD

    def login(self, form):
        user = form.get("username", [""])[0].split("\\")[-1]
        if user == USER and form.get("password", [""])[0] == PASSWORD:
            session = secrets.token_hex(16)
            SESSIONS.add(session)
            cookies = ["sessionid=%s; path=/" % session, "cadata=%s; path=/" % secrets.token_hex(16)]
            return 302, b"", form.get("destination", ["/"])[0], cookies
        return 302, b"", "/owa/auth/logon.aspx?reason=2", []

    def handle_one(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.command == "POST" and self.path in ("/exchweb/bin/auth/owaauth.dll", "/owa/auth/owaauth.dll"):
            status, data, location, cookies = self.login(parse_qs(body.decode()))
            return self.reply(status, data, "text/html", [("Location", location)] + [("Set-Cookie", c) for c in cookies])
        if not self.authorized():
            return self.reply(401, b"401 Unauthorized", "text/plain", [("WWW-Authenticate", 'Basic realm="Exchange"')])
        path, part = self.local(self.path)
        full = os.path.join(ROOT, path) if path is not None else None
        if full is None or not os.path.exists(full):
            return self.reply(*self.missing(full))
        method = getattr(self, self.command.replace("-", "_"))
        return self.reply(*method(path, part, full, body))

    def missing(self, full):
        if self.command == "MKCOL" and full:
            os.makedirs(full)
            return 201, b"", "text/plain"
        return 404, b"404 Not Found", "text/plain"

    def reply(self, status, data, content_type, headers=()):
        self.send_response(status)
        for name, value in list(headers) + [("Content-Type", content_type), ("Content-Length", str(len(data)))]:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def message(self, full):
        with open(full, "rb") as f:
            return email.message_from_binary_file(f, policy=email.policy.default)

    def attachment(self, full, part):
        return next(data for name, data in attachments(self.message(full)) if name == part)

    def SEARCH(self, path, part, full, body):
        sql = ET.fromstring(body).findtext("{DAV:}sql")
        names = [name.rpartition(":") for name in re.findall(r'"([^"]+)"', sql.split(" FROM ")[0])]
        folder, _ = self.local(re.search(r"""SCOPE\('shallow traversal of "([^"]+)"'\)""", sql).group(1))
        responses = []
        for file in sorted(f for f in os.listdir(os.path.join(ROOT, folder)) if f.endswith(".eml")):
            url = self.url(os.path.join(folder, file))
            message = self.message(os.path.join(ROOT, folder, file))
            responses.append((url, props(message, url, [(ns + ":", name) for ns, _, name in names])))
        return multistatus(responses)

    def PROPFIND(self, path, part, full, body):
        wanted = [re.match(r"{(.*)}(.*)", e.tag).groups() for e in ET.fromstring(body).find("{DAV:}prop")] if body else []
        if part is not None:
            data = base64.b64encode(self.attachment(full, part)).decode()
            return multistatus([(self.url(path + "/" + part), [(ns, name, data) for ns, name in wanted])])
        if os.path.isdir(full):
            return multistatus([(self.url(path + "/"), [])])
        url = self.url(path)
        return multistatus([(url, props(self.message(full), url, wanted))])

    def X_MS_ENUMATTS(self, path, part, full, body):
        return multistatus([(self.url(path + "/" + name), [(MAIL, "attachmentfilename", name)])
                            for name, data in attachments(self.message(full))])

    def GET(self, path, part, full, body):
        if part is not None:
            return 200, self.attachment(full, part), "application/octet-stream"
        with open(full, "rb") as f:
            return 200, f.read(), "message/rfc822"

    def DELETE(self, path, part, full, body):
        shutil.rmtree(full) if os.path.isdir(full) else os.remove(full)
        return 200, b"", "text/plain"

    def MKCOL(self, path, part, full, body):
        return 405, b"405 Folder exists", "text/plain"

    def MOVE(self, path, part, full, body):
        target, _ = self.local(self.headers["Destination"])
        shutil.move(full, os.path.join(ROOT, target))
        return 201, b"", "text/plain"

    def __getattr__(self, name):
        """Every do_METHOD that the server asks for is handle_one, which dispatches to METHOD."""
        if name.startswith("do_"):
            return self.handle_one
        raise AttributeError(name)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
