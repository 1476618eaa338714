#!/usr/bin/env python3
"""Stand-in for the ASIC miners Toolkit720 talks to (a host, not rebuilt): plays several devices,
one per IPv4 address, each with HTTP on port 80 and the JSON API on TCP 4028. Written from the
program's callers (DeviceControl, FleetTelemetryReader, FirmwareReadback, TelemetryParser); the
devices keep state (password, token, uptime, mining, firmware) instead of canned replies.

Run inside the project's network namespace (see netns.sh):
  asic_standin.py --config devices.json        a JSON list of device objects
  asic_standin.py --device '{"address": ...}'  one device, may repeat
Device keys: address, kind (managed | hydro | stock | silent), password (unlock), web_user and
web_password (stock Digest login), serial, hostname, release_file or release (managed kinds),
profiled (false: no api_profile, api_compatibility instead), hardware (aml | hydro, for stock),
reboot_after (seconds), hashrate_ths. Stdlib only; stops on SIGTERM; logs requests to stderr."""
import argparse, gzip, hashlib, io, json, os, re, secrets, signal, socketserver, sys, tarfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HARDWARE = {
    "aml": dict(miner="Antminer S19k Pro", model="s19kpro", platform="aml", install_type="nand",
                api_profile="720-s19kpro-aml-nand-v1", upstream="1.2.6", chains=3, chips=77, fans=4,
                hashrate_ths=120.0, watts=2760, subtype="AMLCtrl_BHB56902", machine="Amlogic Meson AXG S400",
                board="BHB56902", target="s19kpro-aml-nand"),
    "hydro": dict(miner="Antminer S19 Pro+ Hydro", model="s19pro-plus-hydro", platform="xil", install_type="nand",
                  api_profile="720-s19pro-plus-hydro-xil-nand-v1", upstream="1.2.6-rc3", chains=3, chips=120,
                  fans=0, hashrate_ths=198.0, watts=5445, subtype="zynq7007_HHB4X", machine="Xilinx Zynq Platform",
                  board="BHB42831", target="s19pro-plus-hydro-xil-nand"),
}
PACKAGE = re.compile(r"\A(?P<build>[a-z0-9][a-z0-9_]{0,63})-s19kpro-[a-z-]+-v(?P<version>[0-9]+\.[0-9]+\.[0-9]+(?:-[a-z0-9.]+)*)-update\.tar\.gz\Z", re.I)
RELEASE_PATH = "usr/share/dashd/ui/drasato-release.json"
REALM = "asic-standin"
STOP = threading.Event()


def log(*parts):
    print(time.strftime("%H:%M:%S"), *parts, file=sys.stderr, flush=True)


def md5(text):
    return hashlib.md5(text.encode()).hexdigest()


def clock(seconds):
    d, rest = divmod(int(seconds), 86400)
    return "%d days, %02d:%02d:%02d" % (d, rest // 3600, rest // 60 % 60, rest % 60)


class Device:
    def __init__(self, cfg, folder):
        self.address, self.kind = cfg["address"], cfg.get("kind", "managed")
        self.hw = HARDWARE["hydro" if self.kind == "hydro" else cfg.get("hardware", "aml")]
        self.password = cfg.get("password", "admin")
        self.web_user, self.web_password = cfg.get("web_user", "root"), cfg.get("web_password", "root")
        self.serial = cfg.get("serial", "SN" + hashlib.sha256(self.address.encode()).hexdigest()[:12].upper())
        self.hostname = cfg.get("hostname", "asic-" + self.address.split(".")[-1])
        self.profiled, self.reboot_after = cfg.get("profiled", True), int(cfg.get("reboot_after", 5))
        self.nominal = float(cfg.get("hashrate_ths", self.hw["hashrate_ths"]))
        self.compile_time = cfg.get("compile_time", "Thu Jun  1 10:00:00 CST 2023")
        self.firmware = "stock" if self.kind == "stock" else "managed"
        self.release = cfg.get("release")
        if "release_file" in cfg:
            with open(os.path.join(folder, cfg["release_file"]), encoding="utf-8") as f:
                self.release = json.load(f)
        if self.firmware == "managed" and self.kind != "silent" and not self.release:
            raise SystemExit(f"{self.address}: a managed device needs release_file or release")
        self.fw_version = self.release["version"] if self.release else None
        self.lock, self.tokens, self.nonces, self.failures = threading.Lock(), set(), {}, []
        self.locked_until = self.down_until = 0.0
        self.boot, self.mining = time.time(), True

    # --- state -----------------------------------------------------------------------------
    def down(self):
        return self.kind == "silent" or time.time() < self.down_until

    def uptime(self):
        return max(0, int(time.time() - self.boot))

    def restart(self):
        """A reboot: the device stops answering for reboot_after seconds, then comes up mining."""
        self.down_until = time.time() + self.reboot_after
        self.boot, self.mining, self.tokens = self.down_until, True, set()
        return {"after": self.reboot_after}

    def rate_ghs(self):
        return round(self.nominal * 1000, 1) if self.mining else 0.0

    def temps(self, i):
        base = 55 if self.mining else 36
        return {"min": base + i, "max": base + 8 + i}, {"min": base + 10 + i, "max": base + 18 + i}

    # --- HTTP ------------------------------------------------------------------------------
    def http(self, method, target, headers, body):
        path = urlsplit(target).path
        if self.firmware == "stock":
            if path == "/" or path.startswith("/cgi-bin/"):
                if not self.digest_ok(method, target, headers.get("Authorization", "")):
                    nonce, now = secrets.token_hex(16), time.time()
                    self.nonces = {n: t for n, t in self.nonces.items() if now - t < 300}
                    self.nonces[nonce] = now
                    challenge = f'Digest realm="{REALM}", qop="auth", algorithm=MD5, nonce="{nonce}", opaque="{md5(REALM)}"'
                    return 401, "text/html", b"<html><body>401 Unauthorized</body></html>", {"WWW-Authenticate": challenge}
                return self.stock_page(path)
            return 404, "text/html", b"<html><body>404 Not Found</body></html>", {}
        if method == "GET":
            pages = {"/api/v1/info": self.info, "/api/v1/summary": self.summary, "/api/v1/model": self.model_info,
                     "/api/v1/chains": self.chain_chips, "/api/v1/chains/factory-info": self.factory_info}
            if path in pages:
                return 200, "application/json", pages[path](), {}
            if path == "/720-release.json" and self.release:
                return 200, "application/json", self.release, {}
            if path == "/":
                return 200, "text/html", f"<html><body>{self.hw['miner']} {self.fw_version}</body></html>".encode(), {}
            return 404, "application/json", {"err": "not found"}, {}
        if method != "POST":
            return 405, "application/json", {"err": "method not allowed"}, {}
        if path == "/api/v1/unlock":
            return self.unlock(body)
        commands = {"/api/v1/system/reboot", "/api/v1/mining/stop", "/api/v1/firmware/remove",
                    "/api/v1/firmware/update", "/api/720/panel/pair"}
        if path not in commands:
            return 404, "application/json", {"err": "not found"}, {}
        auth = headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[7:] not in self.tokens:
            return 401, "application/json", {"err": "unauthorized"}, {}
        if path == "/api/v1/system/reboot":
            return 200, "application/json", self.restart(), {}
        if path == "/api/v1/mining/stop":
            self.mining = False
            return 200, "application/json", b"", {}
        if path == "/api/v1/firmware/remove":
            self.firmware, self.release, self.fw_version = "stock", None, None
            return 200, "application/json", self.restart(), {}
        if path == "/api/v1/firmware/update":
            return self.update(headers.get("Content-Type", ""), body)
        if self.kind != "hydro" or self.release.get("version") not in ("0.3.0-hydro.rc.6", "0.3.0-hydro.rc.7", "0.3.0-hydro.rc.8"):
            return 404, "application/json", {"err": "no panel on this device"}, {}
        if headers.get("X-720-Panel") != "1":
            return 400, "application/json", {"err": "X-720-Panel header missing"}, {}
        return 200, "application/json", {"ticket": secrets.token_hex(32)}, {}

    def unlock(self, body):
        now = time.time()
        if now < self.locked_until:
            return 429, "application/json", {"err": "too many attempts"}, {}
        try:
            password = json.loads(body or b"{}").get("pw")
        except (ValueError, AttributeError):
            return 400, "application/json", {"err": "bad request"}, {}
        if password != self.password:
            self.failures = [t for t in self.failures if now - t < 60] + [now]
            if len(self.failures) >= 5:
                self.locked_until, self.failures = now + 30, []
            return 401, "application/json", {"err": "wrong password"}, {}
        self.failures = []
        token = secrets.token_urlsafe(24)
        self.tokens.add(token)
        return 200, "application/json", {"token": token}, {}

    def update(self, content_type, body):
        """Multipart keep_settings + file. The new release is read from the archive (a tar.gz that
        may follow an update header), else from a drasato update file name; anything else is refused."""
        match = re.search(r'boundary="?([^";]+)"?', content_type)
        parts = {}
        for chunk in body.split(b"--" + match.group(1).encode())[1:-1] if match else []:
            head, _, data = chunk.partition(b"\r\n\r\n")
            disposition = re.search(rb"(?im)^content-disposition:(.*)$", head)
            name = re.search(rb';\s*name="?([^";\r\n]+)', disposition.group(1)) if disposition else None
            filename = re.search(rb';\s*filename="?([^";\r\n]+)', disposition.group(1)) if disposition else None
            if name:
                parts[name.group(1).decode()] = (filename.group(1).decode() if filename else None, data[:-2])
        if "file" not in parts:
            return 400, "application/json", {"err": "file part missing"}, {}
        filename, data = parts["file"]
        release = self.release_in(data)
        named = PACKAGE.match(filename or "")
        if release is None and named and named["build"].lower() == "drasato" and self.release:
            version = named["version"]
            channel = re.search(r"-(rc|dev)\.", version)
            release = dict(self.release, version=version, channel=channel.group(1) if channel else "stable")
        if release is None or release.get("target") != self.hw["target"]:
            return 400, "application/json", {"err": "unsupported update archive"}, {}
        self.release, self.fw_version = release, release["version"]
        return 200, "application/json", self.restart(), {}

    @staticmethod
    def release_in(data):
        start = data.find(b"\x1f\x8b\x08")
        if start < 0:
            return None
        try:
            with tarfile.open(fileobj=io.BytesIO(data[start:]), mode="r:gz") as archive:
                for member in archive:
                    if member.isfile() and member.name.lstrip("./") == RELEASE_PATH:
                        return json.loads(archive.extractfile(member).read(4096))
        except (tarfile.TarError, OSError, EOFError, ValueError, gzip.BadGzipFile):
            return None
        return None

    def digest_ok(self, method, target, header):
        if not header.startswith("Digest "):
            return False
        f = {k: a if a else b for k, a, b in re.findall(r'(\w+)=(?:"([^"]*)"|([^\s,]*))', header[7:])}
        if f.get("username") != self.web_user or f.get("nonce") not in self.nonces or f.get("uri") != target:
            return False
        ha1 = md5(f"{self.web_user}:{REALM}:{self.web_password}")
        ha2 = md5(f"{method}:{f['uri']}")
        if f.get("qop") == "auth":
            expected = md5(f"{ha1}:{f['nonce']}:{f.get('nc', '')}:{f.get('cnonce', '')}:auth:{ha2}")
        else:
            expected = md5(f"{ha1}:{f['nonce']}:{ha2}")
        return secrets.compare_digest(expected, f.get("response", ""))

    def info(self):
        hw = self.hw
        info = {"fw_name": "720", "fw_version": self.fw_version, "miner": hw["miner"], "model": hw["model"],
                "platform": hw["platform"], "install_type": hw["install_type"], "serial": self.serial,
                "hr_measure": "GH/s",
                "system": {"miner_name": self.hostname, "uptime": self.uptime(),
                           "network_status": {"hostname": self.hostname, "ip": self.address}}}
        if self.profiled:
            info.update(build_name="720", api_profile=hw["api_profile"])
        else:
            info["api_compatibility"] = {"family": "Vnish", "version": self.release["upstream"]["version"]}
        return info

    def summary(self):
        hw, rate = self.hw, self.rate_ghs()
        chains = [{"id": i + 1, "hashrate_rt": round(rate / hw["chains"], 1),
                   "pcb_temp": self.temps(i)[0], "chip_temp": self.temps(i)[1],
                   "status": {"state": "mining" if self.mining else "stopped"}} for i in range(hw["chains"])]
        return {"miner": {"miner_type": hw["miner"], "miner_status": {"miner_state": "mining" if self.mining else "stopped"},
                          "hr_realtime": rate, "hr_average": rate, "hr_nominal": self.nominal * 1000,
                          "pcb_temp": self.temps(0)[0], "chip_temp": self.temps(hw["chains"] - 1)[1],
                          "power_consumption": hw["watts"] if self.mining else 180,
                          "power_efficiency": round(hw["watts"] / self.nominal, 1) if self.mining else 0,
                          "cooling": {"fans": [{"id": i, "rpm": 4200 if self.mining else 1800, "status": "ok"} for i in range(hw["fans"])]},
                          "pools": [{"id": 0, "url": "stratum+tcp://pool.invalid:3333", "user": f"fleet.{self.hostname}",
                                     "status": "active" if self.mining else "offline", "pool_type": "UserPool"}],
                          "chains": chains}}

    def model_info(self):
        return {"model": self.hw["model"], "hr_measure": "GH/s", "chain": {"chips_per_chain": self.hw["chips"], "num_chains": self.hw["chains"]}}

    def chain_chips(self):
        return [{"id": i + 1, "status": {"state": "mining" if self.mining else "stopped"},
                 "chips": [{"id": c, "temp": self.temps(i)[1]["max"], "hr": 0 if not self.mining else 400} for c in range(self.hw["chips"])]}
                for i in range(self.hw["chains"])]

    def factory_info(self):
        return {"chains": [{"id": i + 1, "board_model": self.hw["board"], "serial": f"{self.serial}-{i + 1}"} for i in range(self.hw["chains"])]}

    def stock_page(self, path):
        hw, up = self.hw, self.uptime()
        if path == "/cgi-bin/get_system_info.cgi":
            return 200, "application/json", {"minertype": hw["miner"], "hostname": self.hostname, "ipaddress": self.address,
                                              "system_mode": "GNU/Linux", "system_filesystem_version": self.compile_time,
                                              "serinum": self.serial, "uptime": clock(up)}, {}
        if path == "/cgi-bin/miner_type.cgi":
            return 200, "application/json", {"miner_type": hw["miner"], "subtype": hw["subtype"], "fw_version": self.compile_time}, {}
        if path == "/cgi-bin/stats.cgi":
            return 200, "application/json", {"STATUS": {"STATUS": "S", "when": int(time.time()), "Msg": "stats"},
                                              "INFO": {"miner_version": "uart_trans.1.3", "CompileTime": self.compile_time, "type": hw["miner"]},
                                              "STATS": [{"elapsed": up, "rate_5s": self.rate_ghs(), "rate_unit": "GH/s", "chain_num": hw["chains"]}]}, {}
        if path == "/cgi-bin/log.cgi":
            text = (f"[    0.000000] Booting Linux on physical CPU 0x0\n[    0.000000] Machine model: {hw['machine']}\n"
                    f"[    3.120000] {hw['miner']} hashboards: {hw['chains']}\n")
            return 200, "text/plain", text.encode(), {}
        if path == "/":
            return 200, "text/html", f"<html><body>{hw['miner']} stock</body></html>".encode(), {}
        return 404, "text/html", b"<html><body>404 Not Found</body></html>", {}

    # --- TCP 4028 --------------------------------------------------------------------------
    def api(self, command):
        now, hw, up, rate = int(time.time()), self.hw, self.uptime(), self.rate_ghs()
        stock = self.firmware == "stock"
        status = lambda msg, code: [{"STATUS": "S", "When": now, "Code": code, "Msg": msg, "Description": "standin"}]
        ident = ({"BMMiner": "1.0.0", "Miner": "uart_trans.1.3", "CompileTime": self.compile_time, "Type": hw["miner"]} if stock
                 else {"CGMiner": "4.11.1", "firmware_version": f"720 {self.fw_version}", "CompileTime": self.compile_time, "Type": hw["miner"]})
        ident["API"] = "3.1"
        if command == "version":
            return {"STATUS": status("versions", 22), "VERSION": [ident], "id": 1}
        if command == "summary":
            return {"STATUS": status("Summary", 11), "SUMMARY": [{
                "Elapsed": up, "GHS 5s": rate, "GHS av": rate, "GHS 30m": rate, "Accepted": up // 12 if self.mining else 0,
                "Rejected": up // 3000, "Stale": 0, "Hardware Errors": up // 900, "Pool Rejected%": 0.02 if up else 0,
                "Device Hardware%": 0.0001 if up else 0}], "id": 1}
        if command == "stats":
            row = {"STATS": 0, "ID": "BTM_SOC0", "Elapsed": up, "GHS 5s": rate, "GHS av": rate, "miner_count": hw["chains"],
                   "frequency": 525 if self.mining else 0, "fan_num": hw["fans"], "total_acn": hw["chains"] * hw["chips"]}
            for i in range(hw["chains"]):
                pcb, chip = self.temps(i)
                row.update({f"chain_acn{i + 1}": hw["chips"], f"chain_acs{i + 1}": "o" * hw["chips"],
                            f"temp{i + 1}": pcb["max"], f"temp2_{i + 1}": chip["max"],
                            f"chain_rate{i + 1}": round(rate / hw["chains"], 1)})
            row.update({f"fan{i + 1}": 4200 if self.mining else 1800 for i in range(hw["fans"])})
            if not stock:
                row["power_consumption"] = hw["watts"] if self.mining else 180
            return {"STATUS": status("CGMiner stats", 70), "STATS": [ident, row], "id": 1}
        if command == "pools":
            return {"STATUS": status("1 Pool(s)", 7), "POOLS": [{
                "POOL": 0, "URL": "stratum+tcp://pool.invalid:3333", "User": f"fleet.{self.hostname}",
                "Status": "Alive" if self.mining else "Dead", "Stratum Active": self.mining, "Priority": 0}], "id": 1}
        if command == "devs":
            return {"STATUS": status(f"{hw['chains']} ASC(s)", 9), "DEVS": [{
                "ASC": i, "Name": "BTM", "ID": i, "Enabled": "Y", "Status": "Alive" if self.mining else "Dead",
                "Temperature": self.temps(i)[1]["max"], "MHS 5s": rate * 1000 / hw["chains"]} for i in range(hw["chains"])], "id": 1}
        if command == "devdetails":
            return {"STATUS": status("Device Details", 69), "DEVDETAILS": [{
                "DEVDETAILS": i, "Name": "BTM", "ID": i, "Driver": "bitmain", "Model": hw["miner"]} for i in range(hw["chains"])], "id": 1}
        return {"STATUS": [{"STATUS": "E", "When": now, "Code": 14, "Msg": "Invalid command", "Description": "standin"}], "id": 1}


class HttpHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self.route()

    do_POST = do_HEAD = do_PUT = do_DELETE = do_GET

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                data += self.rfile.read(size)
                self.rfile.readline()
            while self.rfile.readline() not in (b"\r\n", b""):
                pass
            return data
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self):
        device = self.server.device
        body = self.body()
        if device.down():
            log(device.address, self.command, self.path, "-> (not answering)")
            self.close_connection = True
            if device.kind == "silent":
                STOP.wait(30)
            return
        with device.lock:
            status, ctype, data, extra = device.http(self.command, self.path, self.headers, body)
        if not isinstance(data, bytes):
            data = json.dumps(data).encode()
        self.send_response(status)
        for key, value in [("Content-Type", ctype), ("Content-Length", str(len(data))), *extra.items()]:
            self.send_header(key, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def log_message(self, fmt, *args):
        log(self.server.device.address, self.client_address[0], fmt % args)


class ApiHandler(socketserver.BaseRequestHandler):
    def handle(self):
        device, sock, data = self.server.device, self.request, b""
        sock.settimeout(3)
        request = None
        try:
            while request is None and len(data) < 4096:
                chunk = sock.recv(1024)
                if not chunk:
                    break
                data += chunk
                try:
                    request = json.loads(data.rstrip(b"\0"))
                except ValueError:
                    pass
        except OSError:
            pass
        command = request.get("command") if isinstance(request, dict) else None
        if device.down():
            log(device.address, "4028", command, "-> (not answering)")
            if device.kind == "silent":
                STOP.wait(30)
            return
        with device.lock:
            reply = device.api(command)
        log(device.address, "4028", self.client_address[0], command)
        sock.sendall(json.dumps(reply).encode() + b"\0")


class ThreadingTcpServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--config", help="JSON file with a list of devices")
    parser.add_argument("--device", action="append", default=[], help="one device as JSON")
    args = parser.parse_args()
    configs, folder = [], os.getcwd()
    if args.config:
        folder = os.path.dirname(os.path.abspath(args.config))
        with open(args.config, encoding="utf-8") as f:
            configs = json.load(f)
    configs += [json.loads(d) for d in args.device]
    if not configs:
        parser.error("no devices given")
    servers = []
    for cfg in configs:
        device = Device(cfg, folder)
        http = ThreadingHTTPServer((device.address, 80), HttpHandler)
        api = ThreadingTcpServer((device.address, 4028), ApiHandler)
        for server in (http, api):
            server.device = device
            servers.append(server)
            threading.Thread(target=server.serve_forever, daemon=True).start()
        log(device.address, "up:", device.kind, device.hw["miner"], device.firmware)
    signal.signal(signal.SIGTERM, lambda *_: STOP.set())
    signal.signal(signal.SIGINT, lambda *_: STOP.set())
    while not STOP.wait(1):
        pass
    for server in servers:
        server.shutdown()
        server.server_close()
    log("stopped")


if __name__ == "__main__":
    main()
