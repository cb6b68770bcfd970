#!/usr/bin/env python3
# Stand-in for the bash.org server, which can't be reached from here: serves the quotes of a
# plain data file as ?browse=N pages in the markup that Bash Scrape's scrapeThread reads.
# It answers requests made through it as a proxy (path http://www.bash.org/?browse=N) too.
#
#   python3 stubs/bash_org.py DATAFILE PORT
#
# DATAFILE: quotes separated by lines holding only "%"; each quote's first line is its number
# and its rating, the lines after it are its text.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

PER_PAGE = 3


def load(path):
    quotes = []
    with open(path, encoding="utf-8") as f:
        for record in f.read().split("\n%\n"):
            lines = record.strip("\n").split("\n")
            if lines != [""]:
                num, rating = lines[0].split()
                quotes.append((int(num), int(rating), lines[1:]))
    return quotes


def escape(text):
    return text.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace('"', "&quot;")


def page(quotes, n):
    pages = max(1, -(-len(quotes) // PER_PAGE))
    out = ["<html><body><font><center>"]
    for num, rating, text in quotes[(n - 1) * PER_PAGE:n * PER_PAGE]:
        out.append('<p class="quote"><a href="?%d" title="Permanent link to this quote."><b>#%d</b></a> '
                   '<a class="qa">+</a>(%d)<a class="qa">-</a></p>\n'
                   '<p class="qt">%s</p>\n' % (num, num, rating, "<br />\n".join(escape(l) for l in text)))
    out.append('<form action="./" method="get"><select name="browse">')
    out.extend('<option value="%d">%d</option>' % (i, i) for i in range(1, pages + 1))
    out.append("</select></form></center></font></body></html>\n")
    return "".join(out)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        try:
            n = int(parse_qs(urlsplit(self.path).query).get("browse", ["1"])[0])
        except ValueError:
            n = 1
        body = page(QUOTES, n).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    QUOTES = load(sys.argv[1])
    HTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
