"""Device state shared by the stand-ins stubs/adb, stubs/fastboot (and, through adb, stubs/scrcpy).

Not part of ADB Studio: a phone can't be had on the build machine, so the devices live in folders.
ADB_STUB_HOME (default: a folder in the system temp directory) holds one folder per device, named
by its serial; it is copied from the seed in stubs/devices/ when it does not exist yet, and an
existing empty folder means no device is attached. A device folder holds device.json (properties,
mode, root and lock state, packages with their permissions), log.txt (what was done to it) and
storage/, the root of the device's file system.
"""
import json, os, posixpath, shutil, sys, tempfile, time

SEED = os.path.join(os.path.dirname(os.path.abspath(__file__)), "devices")


def home():
    h = os.environ.get("ADB_STUB_HOME") or os.path.join(tempfile.gettempdir(), "adb-stub-home")
    if not os.path.isdir(h):
        tmp = f"{h}.{os.getpid()}.tmp"
        shutil.copytree(SEED, tmp)
        try:
            os.rename(tmp, h)
        except OSError:  # another stand-in made it first
            shutil.rmtree(tmp, ignore_errors=True)
    return h


def all_devices():
    h = home()
    return [Device(n) for n in sorted(os.listdir(h)) if os.path.isfile(os.path.join(h, n, "device.json"))]


class Device:
    def __init__(self, serial):
        self.serial = serial
        self.dir = os.path.join(home(), serial)
        with open(os.path.join(self.dir, "device.json")) as f:
            self.state = json.load(f)

    @property
    def props(self):
        return self.state["props"]

    @property
    def mode(self):
        return self.state["mode"]

    def save(self):
        tmp = os.path.join(self.dir, f"device.json.{os.getpid()}")
        with open(tmp, "w") as f:
            json.dump(self.state, f, indent=1, sort_keys=True)
        os.replace(tmp, os.path.join(self.dir, "device.json"))

    def log(self, tag, message):
        stamp = time.strftime("%m-%d %H:%M:%S") + ".%03d" % (time.time() % 1 * 1000)
        with open(os.path.join(self.dir, "log.txt"), "a") as f:
            f.write(f"{stamp}  {os.getpid():5d}  {os.getpid():5d} I {tag}: {message}\n")

    def host_path(self, device_path):
        """The host file behind an absolute device path; normpath keeps it inside storage/."""
        clean = posixpath.normpath("/" + device_path.lstrip("/"))
        return os.path.join(self.dir, "storage", clean.lstrip("/")), clean

    def wipe_user_data(self):
        """What a factory reset removes: user apps, app data and the shared storage."""
        for sub in ("sdcard", "data/data", "data/app"):
            path = self.host_path(sub)[0]
            shutil.rmtree(path, ignore_errors=True)
            os.makedirs(path, exist_ok=True)
        self.state["packages"] = {n: dict(p, granted=[], enabled=True, installed=True)
                                  for n, p in self.state["packages"].items() if p.get("system")}


def fail(message, code=1):
    sys.stderr.write(message + "\n")
    sys.exit(code)
