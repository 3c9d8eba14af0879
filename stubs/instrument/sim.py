#!/usr/bin/env python3
"""STAND-IN for the real moisture analyzer (halogen dryer with balance) on a serial port.

A simulator, not the instrument: it serves one end of a socat pseudo-terminal pair whose other
end is linked as PORT (e.g. /dev/ttyUSB9, which the terminal's port list shows). It keeps a
register file, answers the terminal's frames as laid out at the top of
001_MoistureLinkNeo/src/Protocol.cs (its own framing code, written from that map), and
simulates from its registers: heating toward the target, the sample drying, the stop mode
ending the run, a history record stored at each end, the calibration steps, the stage groups
of heat mode 3 and the loss rate at address 90. --speed N runs simulated time N times faster.

Python 3 standard library only. socat is started (and restarted) by this process and dies
with it. Usage: sim.py PORT [--speed N] [--sample G] [--water FRACTION]
"""
import argparse, collections, ctypes, datetime, os, random, select, signal, subprocess, sys, termios, time, tty

# ---------------------------------------------------------------------------- framing
HDR = b"\xEA\x7A"
LOSS_RATE_SECS = [10, 20, 40, 50, 60, 90, 120, 140, 160]
STAGE_LOSS_SECS = [10, 20, 40, 50, 60, 90, 120, 140, 160]
REC_LEN = 32


def crc16(data):
    """CRC-16/MODBUS: init 0xFFFF, reflected polynomial 0xA001."""
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def seal(body):
    c = crc16(body)
    return bytes(body) + bytes([c & 0xFF, c >> 8])


def words_le(words):
    out = bytearray()
    for w in words:
        out += bytes([w & 0xFF, (w >> 8) & 0xFF])
    return out


def request_len(buf):
    """Length of the request frame at buf[0] (header already found), or None if unknown yet."""
    if len(buf) < 6:
        return None
    cmd = buf[2]
    if cmd in (0x10, 0x2A, 0x40):
        return 8
    if cmd == 0x30:
        return 6 + 2 * buf[5] + 2
    return -1  # unknown command


# ---------------------------------------------------------------------------- instrument
class Instrument:
    def __init__(self, port, sample_g, water):
        self.log_name = os.path.basename(port)
        self.rnd = random.Random(port)
        self.r = [0] * 1000                      # register file (words)
        r = self.r
        r[21], r[22], r[23], r[26] = 2, 1, 1050, 600     # loss-rate stop, standard, 105.0 ℃, 600 s
        r[50], r[51] = 0, 0
        r[79], r[80], r[82], r[83] = 2, 2100, 0, 1       # 0.1 %, 210.0 g, 0.0001 g, filter 1
        r[90] = 60
        r[198] = 1
        self.set32(68, self.adc(0)); self.set32(70, self.adc(50)); r[72] = 50
        self.set32(73, self.adc(100)); r[75] = 100
        for g in range(10):
            base = 700 + 10 * g
            r[base:base + 5] = [0, 1050 + 50 * g, 0, 4, 20]
        r[700:705] = [1, 1050, 0, 4, 20]   # 105.0 ℃, 2.0 min
        r[710:715] = [1, 1200, 1, 4, 50]   # 120.0 ℃, loss < 1 mg per 60 s, at most 5.0 min
        self.sample_g, self.water = sample_g, water
        self.temp = 25.0
        self.state = 0                      # 0 standby, 1 running, 2 paused, 3 done
        self.dry, self.wet = 0.0, 0.0       # sample dry mass and water left, g
        self.load_sample()
        self.tare = 0.0
        self.reload_at = None               # simulated time a fresh sample is placed after a tare
        self.t = 0.0                        # simulated clock, s
        self.run_t = 0.0
        self.start_w = self.end_w = 0.0
        self.moist = 0.0
        self.report_no = 0
        self.stage = 0
        self.stage_t = 0.0
        self.hint, self.hint_until = 0, 0.0
        self.hist = collections.deque()     # (t, weight) during a run, for loss rates
        self.records = []                   # history, newest first
        self.cal_saved = None               # (dry, wet, tare) while calibrating

    # -- helpers
    def set32(self, a, v):
        v &= 0xFFFFFFFF
        self.r[a], self.r[a + 1] = v & 0xFFFF, v >> 16

    @staticmethod
    def adc(load_g):
        return 107187 + round(load_g * 1396.1)

    def load_sample(self):
        self.dry = self.sample_g * (1 - self.water)
        self.wet = self.sample_g * self.water

    def load(self):
        return self.dry + self.wet

    def net(self):
        return self.load() - self.tare

    def rate_secs(self):
        v = self.r[90]
        if v in LOSS_RATE_SECS:
            return v
        return LOSS_RATE_SECS[v] if v < len(LOSS_RATE_SECS) else 60

    def live_target(self):
        if self.r[22] == 3 and self.state in (1, 2) and self.stage > 0:
            return self.r[700 + 10 * (self.stage - 1) + 1] / 10.0
        return self.r[23] / 10.0

    def enabled_stages(self):
        return [g for g in range(10) if self.r[700 + 10 * g] == 1]

    def loss_over(self, secs):
        """Weight lost over the last secs simulated seconds; None until the run is that long."""
        if not self.hist or self.hist[-1][0] - self.hist[0][0] < secs:
            return None
        now_t, now_w = self.hist[-1]
        for t, w in self.hist:
            if now_t - t <= secs:
                return w - now_w
        return None

    # -- actions
    def action(self, act):
        if act == 0x10 and self.state not in (1, 2):
            if self.net() < 0.5:
                self.hint, self.hint_until = 1, self.t + 5
                return
            self.state, self.run_t, self.moist, self.end_w = 1, 0.0, 0.0, 0.0
            self.start_w = self.net()
            self.report_no += 1
            self.hist.clear()
            st = self.enabled_stages()
            self.stage, self.stage_t = (st[0] + 1 if st else 1) if self.r[22] == 3 else 0, 0.0
            print(f"[{self.log_name}] start #{self.report_no} {self.start_w:.4f} g", flush=True)
        elif act == 0x11 and self.state not in (1, 2):
            # Tare: the reading goes to zero; the (simulated) operator then places a fresh sample.
            self.tare = self.load()
            self.state = 0
            self.reload_at = self.t + 3
        elif act == 0x12 and self.state in (1, 2):
            # Stop: in manual stop mode this is the normal end; otherwise the run is broken off.
            if self.r[21] == 1:
                self.finish()
            else:
                self.state = 0
                print(f"[{self.log_name}] aborted", flush=True)

    def finish(self):
        self.state = 3
        self.end_w = self.net()
        now = datetime.datetime.now()
        rec = words_le([self.report_no, self.r[22], self.r[23], min(65535, int(self.run_t))])
        rec += words_le(self.split32(round(self.moist * 1000)))
        rec += words_le(self.split32(round(self.start_w * 10000)))
        rec += words_le(self.split32(round(self.end_w * 10000)))
        rec += words_le([now.year, now.month, now.day, now.hour, now.minute, now.second])
        self.records.insert(0, bytes(rec))
        del self.records[2001:]
        print(f"[{self.log_name}] done #{self.report_no} moisture {self.moist:.3f} % in {int(self.run_t)} s", flush=True)

    def live_target_x10(self):
        return round(self.live_target() * 10)

    @staticmethod
    def split32(v):
        v &= 0xFFFFFFFF
        return [v & 0xFFFF, v >> 16]

    # -- writes
    def write(self, addr, words):
        for k, w in enumerate(words):
            a = addr + k
            if a >= len(self.r):
                break
            if a == 66:
                self.calib_step(w)
            elif a < 50 and a not in (21, 22, 23, 26):
                pass                            # status block is read-only
            else:
                self.r[a] = w

    def calib_step(self, v):
        r, step = self.r, self.r[66]
        if v == 0:
            if self.cal_saved:
                self.dry, self.wet, self.tare = self.cal_saved
                self.cal_saved = None
            r[66], r[67] = 0, 0
            return
        if v == 1 and step <= 0:
            self.cal_saved = (self.dry, self.wet, self.tare)
            self.tare = 0.0
            r[66], r[67] = 1, 0
        elif 1 <= step <= 3 and (v == step + 1 or v == step):
            # Confirm: the inner count of this point is taken, the next point begins.
            self.set32({1: 68, 2: 70, 3: 73}[step], self.adc(self.load()))
            r[66], r[67] = step + 1, 0
        else:
            return
        # The (simulated) operator puts on the pan what the new step asks for.
        self.dry = {1: 0.0, 2: float(r[72]), 3: float(r[75])}.get(r[66], self.dry)
        self.wet = 0.0

    # -- time
    def advance(self, dt):
        self.t += dt
        r = self.r
        if self.reload_at is not None and self.t >= self.reload_at:
            self.reload_at = None
            self.load_sample()
        running = self.state == 1
        target = self.live_target()
        if running:
            tau = {0: 6.0, 1: 15.0, 2: 40.0}.get(r[22], 15.0)
            self.temp += (target - self.temp) * min(1.0, dt / tau)
            k = max(0.0, self.temp - 35.0) / 70.0 / 60.0        # 1/60 s at 105 ℃
            self.wet -= self.wet * min(1.0, k * dt)
            self.run_t += dt
            w = self.net()
            self.moist = (self.start_w - w) / self.start_w * 100 if self.start_w > 0 else 0.0
            self.hist.append((self.run_t, w))
            while self.hist and self.run_t - self.hist[0][0] > 200:
                self.hist.popleft()
            self.check_end(dt)
        else:
            self.temp += (25.0 - self.temp) * min(1.0, dt / 90.0)
        if 1 <= r[66] <= 3 and r[67] < 100:
            r[67] = min(100, r[67] + max(1, round(20 * dt)))
        if self.hint and self.t >= self.hint_until:
            self.hint = 0

    def check_end(self, dt):
        r = self.r
        if r[22] == 3:
            self.stage_t += dt
            g = 700 + 10 * (self.stage - 1)
            rule, idx, val = r[g + 2], r[g + 3], r[g + 4] / 10.0
            loss = self.loss_over(STAGE_LOSS_SECS[min(idx, len(STAGE_LOSS_SECS) - 1)])
            over = (rule == 0 and self.stage_t >= val * 60) or \
                   (rule == 1 and ((loss is not None and loss < 0.001) or (val > 0 and self.stage_t >= val * 60))) or \
                   (rule == 2 and self.moist >= val)
            if over:
                nxt = [s for s in self.enabled_stages() if s + 1 > self.stage]
                if nxt:
                    self.stage, self.stage_t = nxt[0] + 1, 0.0
                else:
                    self.finish()
            return
        if r[21] == 0 and self.run_t >= r[26]:
            self.finish()
        elif r[21] == 2:
            loss = self.loss_over(self.rate_secs())
            if loss is not None and loss < 0.001:
                self.finish()

    def refresh_status(self):
        r = self.r
        net = self.net() + self.rnd.uniform(-0.0002, 0.0002)
        raw = round(abs(net) * 10000)
        ready = 1 if net >= 0.5 else (2 if net > 0.02 else 0)
        r[0], r[1] = self.state, 1 if self.state == 1 else 0
        r[2] = round(self.temp * 10) & 0xFFFF
        r[3] = self.live_target_x10()
        r[4] = self.stage if self.r[22] == 3 and self.state in (1, 2, 3) else 0
        r[5] = min(65535, int(self.run_t))
        self.set32(6, round(self.moist * 1000))
        self.set32(8, round(self.start_w * 10000))
        self.set32(10, round(self.end_w * 10000))
        self.set32(12, raw)
        r[14], r[15] = ready, self.hint
        r[16] = 1 if net < 0 and raw > 0 else 0
        r[17] = self.report_no

    # -- frames
    def handle(self, f):
        cmd, addr, n = f[2], f[3] | (f[4] << 8), f[5]
        if cmd == 0x10:
            self.refresh_status()
            data = words_le(self.r[addr + k] if addr + k < len(self.r) else 0 for k in range(n))
            return seal(HDR + bytes([0x10, f[3], f[4], n]) + data)
        if cmd == 0x30:
            self.write(addr, [f[6 + 2 * k] | (f[7 + 2 * k] << 8) for k in range(n)])
            return seal(HDR + bytes([0x30, f[3], f[4], n]))
        if cmd == 0x2A:
            self.action(f[3])
            return bytes(f)
        if cmd == 0x40:
            rec = self.records[addr] if addr < len(self.records) else bytes(REC_LEN)
            return seal(HDR + bytes([0x40, f[3], f[4], 0]) + rec)
        return None


# ---------------------------------------------------------------------------- pty plumbing
def start_socat(port, link):
    def child():
        # Dies with this process (PR_SET_PDEATHSIG = 1), so killing the simulator removes PORT.
        try:
            ctypes.CDLL(None).prctl(1, signal.SIGTERM)
        except Exception:
            pass
    try:
        os.unlink(link)
    except FileNotFoundError:
        pass
    proc = subprocess.Popen(["socat", f"pty,raw,echo=0,link={port}", f"pty,raw,echo=0,link={link}"],
                            preexec_fn=child)
    for _ in range(100):
        if os.path.exists(link) and os.path.exists(port):
            break
        time.sleep(0.02)
    fd = os.open(link, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK)
    tty.setraw(fd)
    attrs = termios.tcgetattr(fd)
    attrs[3] &= ~termios.ECHO
    termios.tcsetattr(fd, termios.TCSANOW, attrs)
    return proc, fd


def main():
    ap = argparse.ArgumentParser(description="Simulated moisture analyzer behind a socat pty pair")
    ap.add_argument("port", help="terminal side link, e.g. /dev/ttyUSB9")
    ap.add_argument("--speed", type=float, default=1.0, help="simulated seconds per real second")
    ap.add_argument("--sample", type=float, default=None, help="sample mass in g (default 4.5..5.5 by port)")
    ap.add_argument("--water", type=float, default=None, help="water fraction (default 0.15..0.35 by port)")
    a = ap.parse_args()
    rnd = random.Random(a.port)
    sample = a.sample if a.sample is not None else round(rnd.uniform(4.5, 5.5), 4)
    water = a.water if a.water is not None else round(rnd.uniform(0.15, 0.35), 3)
    link = "/tmp/mln-sim-" + os.path.basename(a.port)
    inst = Instrument(a.port, sample, water)
    stop = []
    signal.signal(signal.SIGTERM, lambda *_: stop.append(1))
    signal.signal(signal.SIGINT, lambda *_: stop.append(1))
    proc, fd = start_socat(a.port, link)
    print(f"[{inst.log_name}] simulator on {a.port} (speed {a.speed:g}, sample {sample} g, water {water})", flush=True)
    buf = bytearray()
    last = time.monotonic()
    try:
        while not stop:
            if proc.poll() is not None:             # socat ended: make a new pair
                os.close(fd)
                proc, fd = start_socat(a.port, link)
                buf.clear()
            try:
                rd, _, _ = select.select([fd], [], [], 0.02)
            except InterruptedError:
                continue
            if rd:
                try:
                    buf += os.read(fd, 4096)
                except (BlockingIOError, InterruptedError):
                    pass
                except OSError:
                    time.sleep(0.05)
            now = time.monotonic()
            dt, last = (now - last) * a.speed, now
            while dt > 0:
                step = min(dt, 0.5)
                inst.advance(step)
                dt -= step
            while True:
                i = buf.find(HDR)
                if i < 0:
                    del buf[:max(0, len(buf) - 1)]
                    break
                del buf[:i]
                n = request_len(buf)
                if n is None or len(buf) < max(n, 1):
                    break
                if n < 0 or crc16(buf[:n - 2]) != (buf[n - 2] | (buf[n - 1] << 8)):
                    del buf[:1]                      # not a frame here: look for the next header
                    continue
                frame = bytes(buf[:n])
                del buf[:n]
                reply = inst.handle(frame)
                if reply:
                    try:
                        os.write(fd, reply)
                    except OSError:
                        pass
    finally:
        proc.terminate()
        try:
            proc.wait(2)
        except Exception:
            proc.kill()
        try:
            os.unlink(link)
        except OSError:
            pass


if __name__ == "__main__":
    main()
