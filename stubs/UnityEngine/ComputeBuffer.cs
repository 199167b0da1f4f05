// Stand-in for the engine's ComputeBuffer (not the real engine): a GPU buffer kept as a CPU array
// of count elements of stride bytes; SetData stores values, GetData copies them out.
using System;

namespace UnityEngine
{
    public class ComputeBuffer
    {
        private Array data;

        public int count { get; private set; }
        public int stride { get; private set; }

        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
        }

        public void SetData(Array values)
        {
            data = (Array)values.Clone();
        }

        public void GetData(Array values)
        {
            if (data != null)
                Array.Copy(data, values, Math.Min(data.Length, values.Length));
        }
    }
}
