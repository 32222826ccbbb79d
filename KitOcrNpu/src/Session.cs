using System;
using System.Linq;
using Microsoft.ML.OnnxRuntime;

namespace Ort
{
    /// <summary>One ONNX model with one input and one output, run on ONNX Runtime.</summary>
    public sealed class Session : IDisposable
    {
        private readonly InferenceSession session;
        private readonly RunOptions run = new RunOptions();
        private readonly string input, output;

        public Session(string model)
        {
            session = new InferenceSession(model);
            input = session.InputMetadata.Keys.First();
            output = session.OutputMetadata.Keys.First();
        }

        public float[] Run(float[] input, long[] shape, out long[] outShape)
        {
            using (var tensor = OrtValue.CreateTensorValueFromMemory(input, shape))
            using (var result = session.Run(run, new[] { this.input }, new[] { tensor }, new[] { output }))
            {
                outShape = result[0].GetTensorTypeAndShape().Shape;
                // The output is copied out before result is disposed, since the span points into its memory.
                return result[0].GetTensorDataAsSpan<float>().ToArray();
            }
        }

        public void Dispose() { session.Dispose(); run.Dispose(); }
    }
}
