"""Stand-in for the insurance portal (https://gdbhyt.baohiemxahoi.gov.vn), which cannot be reached
here. A small HTTPS server (self-signed certificate made at start with openssl) that renders, from
the data file named on its command line, the pages the program reads: each claim's page (its cost
table #treeListChiPhi_D and the patient inputs) and /nd75_ttdk_user (the account search).

    python3 server.py DATA.json [PORT]     (PORT 0 or none: any free port)

It prints "PORT <n>" once it listens. Chromium reaches it with
--host-resolver-rules="MAP gdbhyt.baohiemxahoi.gov.vn 127.0.0.1:<n>" --ignore-certificate-errors.
"""
import html
import json
import os
import ssl
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FIELDS = ["NGAY_SINH", "MA_THE", "HO_TEN", "GIOI_TINH", "NGAY_VAO", "NGAY_RA", "MA_LK",
          "GT_THE_TU", "GT_THE_DEN", "MA_DKBD"]
# Cells 11 to 17 of a cost row, in the portal's order (13 is the insured percent).
AMOUNTS = ["thanh_tien_bv", "thanh_tien_bh", "ty_le", "bhyt_tt", "nguon_khac", "bn_tra", "bn_cung_chi_tra"]


def so(v):
    """A number in the portal's form: dots between thousands, a comma before decimals."""
    whole, _, frac = f"{float(v):.2f}".partition(".")
    whole = f"{int(whole):,}".replace(",", ".")
    frac = frac.rstrip("0")
    return whole + ("," + frac if frac else "")


def claim_page(claim):
    rows = []
    for line in claim.get("chi_phi", []):
        cells = [""] * 18
        cells[2] = line.get("ma_dv", "")
        cells[3] = line.get("ten_dv", "")
        if cells[2]:
            for i, key in enumerate(AMOUNTS):
                cells[11 + i] = so(line.get(key, 0))
        rows.append("<tr>" + "".join(f"<td>{html.escape(c)}</td>" for c in cells) + "</tr>")
    inputs = "".join(
        f'<label>{f} <input id="{f}_I" value="{html.escape(str(claim.get("benh_nhan", {}).get(f, "")))}"></label><br>'
        for f in FIELDS)
    return (f"<html><body><h3>Hồ sơ {html.escape(claim['link'])}</h3>{inputs}"
            f'<table id="treeListChiPhi_D">{"".join(rows)}</table></body></html>')


def account_page(accounts):
    # The grid shows ten rows a page until the pager item asks for all; the search shows the
    # accounts whose status index is the one chosen in cbbTrangThai.
    return """<html><body>
<select id="cbbTrangThai_sel"><option>0</option><option>1</option><option>2</option><option>3</option></select>
<button id="btnSearch_CD" type="button">Tìm kiếm</button>
<table id="gvEditing"><tbody id="gvEditing_rows"></tbody></table>
<a id="gvEditing_DXPagerBottom_PSP_DXI5_" href="#">Tất cả</a>
<script>
var DS = %s;
var pageSize = 10;
var cbbTrangThai = {
  SetSelectedIndex: function (i) { document.getElementById('cbbTrangThai_sel').selectedIndex = i; }
};
function esc(s) { var d = document.createElement('div'); d.textContent = s; return d.innerHTML; }
function render() {
  var chon = document.getElementById('cbbTrangThai_sel').selectedIndex;
  var rows = DS.filter(function (a) { return a.trang_thai == chon; }).slice(0, pageSize);
  document.getElementById('gvEditing_rows').innerHTML = rows.map(function (a, n) {
    return '<tr><td id="gvEditing_tccell' + n + '_5" class="dxgv"><p>' + esc(a.ho_ten) +
      '</p></td><td class="dxgv dx-ac">' + esc(a.cccd) + '</td></tr>';
  }).join('');
}
document.getElementById('btnSearch_CD').onclick = render;
document.getElementById('gvEditing_DXPagerBottom_PSP_DXI5_').onclick = function (e) {
  e.preventDefault(); pageSize = 100000; render();
};
</script></body></html>""" % json.dumps(accounts).replace("</", "<\\/")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] == "/nd75_ttdk_user":
            body = account_page(DATA.get("tai_khoan", []))
        else:
            claim = next((c for c in DATA.get("ho_so", []) if c["link"] == self.path), None)
            if claim is None:
                self.send_error(404)
                return
            body = claim_page(claim)
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    with open(sys.argv[1], encoding="utf-8") as f:
        DATA = json.load(f)
    cert_dir = tempfile.mkdtemp()
    cert, key = os.path.join(cert_dir, "cert.pem"), os.path.join(cert_dir, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-subj", "/CN=gdbhyt.baohiemxahoi.gov.vn", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("PORT", server.server_address[1], flush=True)
    server.serve_forever()
