"""
BioSortAI's Ultralytics worker: loads the model named by the first argument, prints its class names
once, then answers each JSON request line {"path", "conf"} with one JSON line: the original width,
height and boxes [class id, name, confidence, x1, y1, x2, y2], or {"error": message}.
"""
import json
import sys

from ultralytics import YOLO

model = YOLO(sys.argv[1])
print(json.dumps({"names": {str(k): v for k, v in model.names.items()}}), flush=True)
for line in sys.stdin:
    try:
        request = json.loads(line)
        result = model.predict(request["path"], conf=request["conf"], verbose=False)[0]
        height, width = result.orig_shape
        boxes = [[int(c), model.names[int(c)], float(p), *map(float, xyxy)]
                 for c, p, xyxy in zip(result.boxes.cls.tolist(), result.boxes.conf.tolist(), result.boxes.xyxy.tolist())]
        reply = {"width": int(width), "height": int(height), "boxes": boxes}
    except Exception as error:
        reply = {"error": str(error)}
    print(json.dumps(reply), flush=True)
