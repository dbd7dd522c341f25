# Stand-in models, not the product's: the trained models of QuaraLor OneShot3D cannot be had here.
# Writes stubs/TdsBackgroundRemover.onnx and stubs/TdsDes.onnx with the inputs and outputs their
# callers expect, each computing its result from the pixels it is given.
# Run with Debian's python3-onnx: /usr/bin/python3 stubs/make_models.py
import os
from onnx import TensorProto, helper, save

here = os.path.dirname(os.path.abspath(__file__))


def write(name, nodes, inputs, outputs, doc):
    graph = helper.make_graph(nodes, name, inputs, outputs)
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)],
                              doc_string="Stand-in model, not the product's: " + doc)
    save(model, os.path.join(here, name + ".onnx"))


# Background mask: NCHW image [1,3,320,320] -> Sigmoid of the mean over channels [1,1,320,320], in 0..1.
write("TdsBackgroundRemover",
      [helper.make_node("ReduceMean", ["image"], ["mean"], axes=[1], keepdims=1),
       helper.make_node("Sigmoid", ["mean"], ["mask"])],
      [helper.make_tensor_value_info("image", TensorProto.FLOAT, [1, 3, 320, 320])],
      [helper.make_tensor_value_info("mask", TensorProto.FLOAT, [1, 1, 320, 320])],
      "mask = Sigmoid(mean over channels)")

# Depth: NHWC image [1,h,w,3] of any size -> mean over channels [1,h,w].
write("TdsDes",
      [helper.make_node("ReduceMean", ["pixel_values"], ["depth"], axes=[3], keepdims=0)],
      [helper.make_tensor_value_info("pixel_values", TensorProto.FLOAT, [1, "height", "width", 3])],
      [helper.make_tensor_value_info("depth", TensorProto.FLOAT, [1, "height", "width"])],
      "depth = mean over channels")
