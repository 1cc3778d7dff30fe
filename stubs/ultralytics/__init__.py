"""
Stand-in for the Ultralytics package (PyTorch and TensorRT are not served here), with only what
BioSortAI's yolo_worker.py calls. It reads no weights: the class names are the lines of
"<model name>.names.txt" beside the model, and each image gets one whole-image box, confidence 1,
for every class whose name is in its file name, with the size read from its PNG or JPEG header.
"""
import os
import struct


class _Values(list):
    def tolist(self):
        return list(self)


class _Boxes:
    def __init__(self, cls, conf, xyxy):
        self.cls, self.conf, self.xyxy = _Values(cls), _Values(conf), _Values(xyxy)


class _Result:
    def __init__(self, orig_shape, boxes):
        self.orig_shape, self.boxes = orig_shape, boxes


def _image_size(path):
    with open(path, "rb") as file:
        data = file.read()
    if data.startswith(b"\x89PNG\r\n\x1a\n"):
        return struct.unpack(">II", data[16:24])
    if data.startswith(b"\xff\xd8"):
        # Walk the JPEG segments to the frame header (SOF0..SOF15 but DHT, JPG and DAC).
        i = 2
        while i + 9 <= len(data):
            marker, length = data[i + 1], struct.unpack(">H", data[i + 2:i + 4])[0]
            if 0xC0 <= marker <= 0xCF and marker not in (0xC4, 0xC8, 0xCC):
                height, width = struct.unpack(">HH", data[i + 5:i + 9])
                return width, height
            i += 2 + length
    raise ValueError(f"cannot read image {os.path.basename(path)}")


class YOLO:
    def __init__(self, model):
        with open(os.path.splitext(model)[0] + ".names.txt", encoding="utf-8") as file:
            self.names = {i: name for i, name in enumerate(line.strip() for line in file if line.strip())}

    def predict(self, source, conf=0.25, verbose=True):
        width, height = _image_size(source)
        stem = os.path.basename(source).lower()
        found = [i for i, name in self.names.items() if name.lower() in stem and conf <= 1]
        return [_Result((height, width), _Boxes(found, [1.0] * len(found), [[0, 0, width, height]] * len(found)))]
