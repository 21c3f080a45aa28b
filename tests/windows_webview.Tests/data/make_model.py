# Makes tiny_yolo.onnx, a YOLOv8-shaped test model: input images [1,3,32,32], output [1,6,5] (cx, cy, w, h,
# two class scores). Boxes 0-3 are the 16x16 quadrants (TL, TR, BL, BR); box 4 is a 16x16 box at (2,2),
# overlapping quadrant TL. Class 0 scores the quadrant's mean red, class 1 its mean blue; box 4 scores
# 0.9 x quadrant TL's. Run: /usr/bin/python3 make_model.py (Debian python3-onnx).
import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

boxes = np.array([[[8, 24, 8, 24, 10], [8, 8, 24, 24, 10], [16] * 5, [16] * 5]], dtype=np.float32)
consts = [
    numpy_helper.from_array(boxes, "boxes"),
    numpy_helper.from_array(np.array([0, 2], dtype=np.int64), "rb"),
    numpy_helper.from_array(np.array([1, 2, 4], dtype=np.int64), "shape"),
    numpy_helper.from_array(np.array([0], dtype=np.int64), "s0"),
    numpy_helper.from_array(np.array([1], dtype=np.int64), "s1"),
    numpy_helper.from_array(np.array([2], dtype=np.int64), "ax2"),
    numpy_helper.from_array(np.array(0.9, dtype=np.float32), "k"),
]
nodes = [
    helper.make_node("AveragePool", ["images"], ["pooled"], kernel_shape=[16, 16], strides=[16, 16]),
    helper.make_node("Gather", ["pooled", "rb"], ["rbpool"], axis=1),
    helper.make_node("Reshape", ["rbpool", "shape"], ["cells"]),
    helper.make_node("Slice", ["cells", "s0", "s1", "ax2"], ["first"]),
    helper.make_node("Mul", ["first", "k"], ["extra"]),
    helper.make_node("Concat", ["cells", "extra"], ["scores"], axis=2),
    helper.make_node("Concat", ["boxes", "scores"], ["output0"], axis=1),
]
graph = helper.make_graph(nodes, "tiny_yolo",
                          [helper.make_tensor_value_info("images", TensorProto.FLOAT, [1, 3, 32, 32])],
                          [helper.make_tensor_value_info("output0", TensorProto.FLOAT, [1, 6, 5])], consts)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
model.ir_version = 7
onnx.checker.check_model(model)
onnx.save(model, "tiny_yolo.onnx")
