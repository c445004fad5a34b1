#!/usr/bin/env python3
"""Stand-in for JallaVo's licence, payment and update service (the real server is not part of
this project). Plain HTTP on 127.0.0.1, standard library only.

It speaks the envelope {code, message, data} that the native core's ty_api_call fetches for
LicenseClient and UpdateClient: POST {op, payload, token, app_version} to any path.

- license.trial / license.activate / license.verify: always refused (403 / 401 / 401);
  it issues no licence and accepts no key.
- license.deactivate: nothing is bound here, so nothing to release (409).
- pay.products: the plans of the data file; pay.create: an order whose qr_url points here;
  pay.query: always unpaid.
- update.check: compares the caller's version with the data file's "update".

The data file is read on every request, so only whoever runs the stand-in decides its answers.

    python3 stubs/jallavo_api_stub.py PORT [DATA.json]

PORT 0 picks a free port. The first line printed is the port it got; then set
JALLAVO_API_URL=http://127.0.0.1:PORT/ for the program.
"""
import itertools
import json
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "jallavo_api_stub.json")
ORDERS = {}
SEQ = itertools.count(1)


def version(v):
    return tuple(int(p) if p.isdigit() else 0 for p in str(v).split("."))


def answer(op, payload, host):
    with open(DATA, encoding="utf-8") as f:
        data = json.load(f)
    if op == "license.trial":
        return 403, "替身服务不发放试用", None
    if op in ("license.activate", "license.verify"):
        return 401, "激活码无效或授权已失效（替身服务不签发授权）", None
    if op == "license.deactivate":
        return 409, "本机没有可释放的激活", None
    if op == "pay.products":
        return 200, "", {"products": data["products"]}
    if op == "pay.create":
        product = next((p for p in data["products"] if p["id"] == payload.get("product_id")), None)
        if product is None:
            return 400, "套餐不存在", None
        order_no = "ST%s%04d" % (time.strftime("%Y%m%d%H%M%S"), next(SEQ))
        url = "http://%s/pay/%s" % (host, order_no)
        ORDERS[order_no] = product
        return 200, "订单已创建", {"order_no": order_no, "pay_url": url, "qr_url": url,
                                  "money": product["price"], "product_name": product["name"]}
    if op == "pay.query":
        if payload.get("order_no") not in ORDERS:
            return 400, "订单不存在", None
        return 200, "", {"status": 0, "paid": False, "activated": False, "message": "等待支付"}
    if op == "update.check":
        u, current = data["update"], payload.get("app_version", "")
        has_update = version(u["latest_version"]) > version(current)
        return 200, "", {"current_version": current, "latest_version": u["latest_version"],
                         "min_version": u["min_version"], "has_update": has_update,
                         "force": has_update and (u["force"] or version(current) < version(u["min_version"])),
                         "download_url": u["download_url"], "notes": u["notes"], "published_at": u["published_at"]}
    return 400, "未知操作 " + op, None


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind):
        raw = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            code, message, data = answer(req.get("op", ""), req.get("payload") or {}, self.headers.get("Host", ""))
        except (ValueError, AttributeError) as e:
            code, message, data = 400, "请求格式错误：%s" % e, None
        self.send(200, json.dumps({"code": code, "message": message, "data": data}, ensure_ascii=False),
                  "application/json; charset=utf-8")

    def do_GET(self):
        order_no = self.path.rsplit("/", 1)[-1]
        if self.path.startswith("/pay/") and order_no in ORDERS:
            self.send(200, "订单 %s 未支付：替身服务不收款。" % order_no, "text/plain; charset=utf-8")
        else:
            self.send(404, "not found", "text/plain; charset=utf-8")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
