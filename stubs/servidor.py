"""Stand-in for YouTube and the VALNORO support panel, on 127.0.0.1: python3 stubs/servidor.py [PORT]
Videos come from stubs/<videoId>.json; support messages go to suporte_mensagens.jsonl in the current folder."""
import html, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


def video(vid):
    arquivo = os.path.join(os.path.dirname(os.path.abspath(__file__)), os.path.basename(vid) + ".json")
    return json.load(open(arquivo, encoding="utf-8")) if os.path.exists(arquivo) else None


class Servidor(BaseHTTPRequestHandler):
    def responder(self, texto):
        corpo = texto.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def do_POST(self):
        corpo = self.rfile.read(int(self.headers["Content-Length"])).decode("utf-8")
        if self.path == "/api/suporte_relatar.php":
            with open("suporte_mensagens.jsonl", "a+", encoding="utf-8") as f:
                f.seek(0)
                protocolo = len(f.readlines()) + 1
                f.write(json.dumps({k: v[0] for k, v in parse_qs(corpo, keep_blank_values=True).items()}, ensure_ascii=False) + "\n")
            return self.responder("status=ok\nprotocolo=%d\n" % protocolo)
        vid = json.loads(corpo)["videoId"]
        dados = video(vid)
        resposta = {"playabilityStatus": {"status": "ERROR", "reason": "Video unavailable"}}
        if dados:
            resposta = {"playabilityStatus": {"status": "OK"}, "videoDetails": {"videoId": vid, "title": dados["title"]}}
            faixas = [{"baseUrl": "http://%s/api/timedtext?v=%s&lang=%s" % (self.headers["Host"], vid, lingua), "languageCode": lingua} for lingua in dados["tracks"]]
            if faixas:
                resposta["captions"] = {"playerCaptionsTracklistRenderer": {"captionTracks": faixas}}
        self.responder(json.dumps(resposta))

    def do_GET(self):
        q = parse_qs(urlparse(self.path).query)
        # The text is escaped as HTML, then again as XML: an apostrophe arrives as &amp;#39;
        linhas = ['<text start="%s" dur="%s">%s</text>' % (inicio, dur, html.escape(html.escape(texto).replace("&#x27;", "&#39;"), False))
                  for inicio, dur, texto in video(q["v"][0])["tracks"][q["lang"][0]]]
        self.responder('<?xml version="1.0" encoding="utf-8" ?><transcript>%s</transcript>' % "".join(linhas))


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Servidor).serve_forever()
