using System;
using System.Runtime.InteropServices;

namespace Entities.Helper
{
    public class emxArray_real_T_Wrapper : IDisposable
    {
        /// <summary>
        /// Access Matlab/MCR-Library
        /// </summary>
        private emxArray_real_T value;
        /// <summary>
        /// Avoid Garbage Collection
        /// </summary>
        private GCHandle dataHandle;
        /// <summary>
        /// Avoid Garbage Collection
        /// </summary>
        private GCHandle sizeHandle;
        
        /// <summary>
        /// Access to Matlab/MCR-Library 
        /// </summary>
        public ref emxArray_real_T Value => ref value;
        /// <summary>
        /// Converts data to C#-Types
        /// </summary>
        public double[] Data
        {
            get
            {
                double[] data = new double[this.value.allocatedSize];
                Marshal.Copy(this.value.data, data, 0, this.value.allocatedSize);
                return data;
            }
        }
        
        /// <summary>
        /// Creates emxArray_1_real (1-Dimensional array of double)
        /// </summary>
        /// <param name="data">Data to be used</param>
        /// <remarks>Data is pinned (don't move when .NET gets around to it,
        /// until Free is called) and will NOT be freed by the emxArray functions see canFreeData</remarks>
        public emxArray_real_T_Wrapper(double[] data)
        {
            this.dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            this.value.data = this.dataHandle.AddrOfPinnedObject();

            this.sizeHandle = GCHandle.Alloc(new int[] { 1, data.Length }, GCHandleType.Pinned);
            this.value.size = this.sizeHandle.AddrOfPinnedObject();

            this.value.allocatedSize = data.Length;
            this.value.numDimensions = 2;
            this.value.canFreeData = false;
        }

        /// <summary>
        /// Creates emxArray_2_real (2-Dimensional array of double)
        /// </summary>
        /// <param name="data">Data to be used</param>
        /// <remarks>Data is pinned (don't move when .NET gets around to it,
        /// until Free is called) and will NOT be freed by the emxArray functions see canFreeData</remarks>
        public emxArray_real_T_Wrapper(double[,] data)
        {
            int rows = data.GetLength(0);
            int columns = data.GetLength(1);
            
            this.dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            this.value.data = this.dataHandle.AddrOfPinnedObject();

            this.sizeHandle = GCHandle.Alloc(new int[] { rows, columns }, GCHandleType.Pinned);
            this.value.size = this.sizeHandle.AddrOfPinnedObject();

            this.value.allocatedSize = columns * rows;
            this.value.numDimensions = 2;
            this.value.canFreeData = false;
        }

        /// <summary>
        /// Creates emxArray_3_real (3-Dimensional array of double)
        /// </summary>
        /// <param name="data">Data to be used</param>
        /// <remarks>Data is pinned (don't move when .NET gets around to it,
        /// until Free is called) and will NOT be freed by the emxArray functions see canFreeData</remarks>
        public emxArray_real_T_Wrapper(double[,,] data)
        {
            int rows = data.GetLength(0);
            int columns = data.GetLength(1);
            int matrices = data.GetLength(2);
            
            this.dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            this.value.data = this.dataHandle.AddrOfPinnedObject();

            this.sizeHandle = GCHandle.Alloc(new int[] { rows, columns, matrices },
                                                            GCHandleType.Pinned);
            this.value.size = this.sizeHandle.AddrOfPinnedObject();

            this.value.allocatedSize = columns * rows * matrices;
            this.value.numDimensions = 3;
            this.value.canFreeData = false;
        }
        
        /// <summary>
        /// Frees the GC handles (call after the you are done using the emxArray_real_T)
        /// </summary>
        public void Dispose()
        {
            this.dataHandle.Free();
            this.sizeHandle.Free();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor of emxArray_real_T
        /// </summary>
        ~emxArray_real_T_Wrapper()
        {
            this.Dispose();
        }
        
    }
}
