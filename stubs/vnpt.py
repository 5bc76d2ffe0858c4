#!/usr/bin/env python3
"""Stand-in for VNPT's e-invoice PublishService: answers the SOAP 1.1 call ImportAndPublishInv
on 127.0.0.1. Usage: vnpt.py [port account acpass username password pattern serial]"""
import sys
import xml.etree.ElementTree as ET
from http.server import HTTPServer, BaseHTTPRequestHandler
from xml.sax.saxutils import escape

conf = ["8089", "acc", "acpass", "user", "pass", "1/001", "C26TAA"]
conf[:len(sys.argv) - 1] = sys.argv[1:]
port, pattern, serial = conf[0], conf[5], conf[6]
issued = {}


def publish(p):
    if [p.get(k) for k in ("Account", "ACpass", "username", "password")] != conf[1:5]:
        return "ERR:1"
    if (p.get("pattern"), p.get("serial")) != (pattern, serial):
        return "ERR:20"
    try:
        invs = ET.fromstring(p.get("xmlInvData") or "").findall("HDon")
    except ET.ParseError:
        return "ERR:3"
    keys = [(h.findtext("key") or "").strip() for h in invs]
    if not invs or "" in keys or any(h.find(".//HHDVu") is None for h in invs):
        return "ERR:3"
    if any(k in issued for k in keys):
        return "ERR:13"
    for k in keys:
        issued[k] = len(issued) + 1
    return "OK:%s;%s-%s" % (pattern, serial, ",".join("%s_%d" % (k, issued[k]) for k in keys))


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        call = ET.fromstring(body).find(".//{http://tempuri.org/}ImportAndPublishInv")
        if call is None:
            return self.send_error(500)
        res = publish({c.tag.split("}")[-1]: c.text for c in call})
        out = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
               '<soap:Body><ImportAndPublishInvResponse xmlns="http://tempuri.org/"><ImportAndPublishInvResult>%s'
               '</ImportAndPublishInvResult></ImportAndPublishInvResponse></soap:Body></soap:Envelope>' % escape(res)).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)


HTTPServer(("127.0.0.1", int(port)), Handler).serve_forever()
