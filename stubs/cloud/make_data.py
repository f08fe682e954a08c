#!/usr/bin/env python3
# Writes the cloud stand-in's catalogue: simpledb.json and s3/<bucket>/<key> (PNGs, design data, firmware images).
# Deterministic: running it again gives the same bytes.
import json, os, random, struct, zlib

HERE = os.path.dirname(os.path.abspath(__file__))
BUCKET = "lw-catalogue"
DEVICE_KEY = "1"


def png(rgb, size=16):
    """A size x size RGB PNG: the colour with a lighter 4-pixel checker, so its average stays close to it."""
    light = tuple(min(255, c + 40) for c in rgb)
    rows = b"".join(b"\0" + b"".join(bytes(light if (x // 4 + y // 4) % 2 else rgb) for x in range(size)) for y in range(size))
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b""))


def with_checksum(body):
    """Appends the u32 word that makes all little-endian u32 words sum to 0 mod 2^32 (body length a multiple of 4)."""
    total = sum(struct.unpack("<%dI" % (len(body) // 4), body)) & 0xFFFFFFFF
    return body + struct.pack("<I", (-total) & 0xFFFFFFFF)


def design_data(seed, size=2048):
    rnd = random.Random(seed)
    return with_checksum(bytes(rnd.randrange(256) for _ in range(size - 4)))


def firmware(major, minor, size=4096):
    rnd = random.Random(major * 100 + minor)
    return with_checksum(struct.pack("<HH", major, minor) + bytes(rnd.randrange(256) for _ in range(size - 8)))


files = {}


def put(key, data):
    files[key] = data
    return BUCKET + "/" + key


DEVICE = {"Name": "device-1", "Attributes": {
    "DEVICE_Key": DEVICE_KEY, "DEVICE_DateUpdated": "4529000", "DEVICE_BLE_Name": "LW-0",
    "DEVICE_Name": "Light Wear LW-0", "DEVICE_Description": "Light-up jacket with a 16x16 LED panel",
    "DEVICE_S3_ImageLocation": put("device-lw0.png", png((120, 80, 160))), "DEVICE_Deleted": "0"}}


def design(key, name, primary, encoding, rgb, deleted="0", date="4529500"):
    return {"Name": "design-%d" % key, "Attributes": {
        "DESIGN_Key": str(key), "DESIGN_DateUpdated": date, "DESIGN_DEVICE_Key": DEVICE_KEY,
        "DESIGN_Name": name, "DESIGN_Primary": primary, "DESIGN_Description": "%s (%s)" % (name, "colour swap" if encoding == 0 else "hue tint"),
        "DESIGN_S3_DataLocation": put("design-%d.bin" % key, design_data(key)),
        "DESIGN_S3_ImageLocation": put("design-%d.png" % key, png(rgb)),
        "DESIGN_RedContent": str(rgb[0]), "DESIGN_GreenContent": str(rgb[1]), "DESIGN_BlueContent": str(rgb[2]),
        "DESIGN_BasePrice": "0", "DESIGN_EncodingType": str(encoding), "DESIGN_Deleted": deleted}}


def fw(key, major, minor, beta, date):
    return {"Name": "firmware-%d" % key, "Attributes": {
        "FIRMWARE_Key": str(key), "FIRMWARE_DateReleased": date, "FIRMWARE_DEVICE_Key": DEVICE_KEY,
        "FIRMWARE_Name": "LW-0 %d.%d" % (major, minor), "FIRMWARE_BetaOnly": beta,
        "FIRMWARE_Description": "Garment software %d.%d" % (major, minor),
        "FIRMWARE_S3_DataLocation": put("firmware-%d.%d.bin" % (major, minor), firmware(major, minor)),
        "FIRMWARE_MajorVersion": str(major), "FIRMWARE_MinorVersion": str(minor),
        "FIRMWARE_Mandatory": "False", "FIRMWARE_Deleted": "0"}}


designs = [
    design(1, "Sunrise", "True", 0, (200, 60, 120)),
    design(2, "Sunrise", "False", 1, (70, 40, 210)),
    design(3, "Ember", "True", 0, (230, 120, 20)),
    design(4, "Tide", "True", 0, (20, 130, 200), deleted="1", date="4529800"),
]
firmwares = [fw(1, 0, 2, "False", "4529200")]
domains = {
    "DeviceInfo_EN": [DEVICE], "DesignInfo_EN": designs, "FirmwareInfo_EN": firmwares,
    "DeviceInfo_TEST": [DEVICE],
    "DesignInfo_TEST": designs + [design(5, "Meadow", "True", 1, (40, 180, 90))],
    "FirmwareInfo_TEST": firmwares + [fw(2, 0, 3, "True", "4529900")],
}

with open(os.path.join(HERE, "simpledb.json"), "w") as f:
    json.dump(domains, f, indent=1)
    f.write("\n")
os.makedirs(os.path.join(HERE, "s3", BUCKET), exist_ok=True)
for key, data in files.items():
    with open(os.path.join(HERE, "s3", BUCKET, key), "wb") as f:
        f.write(data)
