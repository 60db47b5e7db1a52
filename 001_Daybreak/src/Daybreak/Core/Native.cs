/*
 * Declares cdecl P/Invoke entry points in DaybreakNative.dll, plus the structs and progress
 * delegate they marshal. InitializeWithChunks hands native code a chunk list, and ChunksInFile
 * scans an open file handle into a ChunkLocation array.
 */
using System;
using System.Runtime.InteropServices;

namespace Daybreak.Core
{
    public static class Native
	{        
        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TestPassthrough(int value);

        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsSSE42OrLater();

        /// <summary>
        /// LPArray passes only a pointer, so count tells the native side how many Chunk elements
        /// follow.
        /// </summary>
        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitializeWithChunks([MarshalAs(UnmanagedType.I4)] int count, [MarshalAs(UnmanagedType.LPArray)]Chunk[] chunks);

        /// <summary>
        /// [In, Out] copies native writes to the chunks elements back into the managed array;
        /// chunkSize and progress counts are marshalled as 64-bit unsigned.
        /// </summary>
        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int ChunksInFile(
            [In]IntPtr fileHandle,
            [MarshalAs(UnmanagedType.U8)] ulong chunkSize,
            [In, Out][MarshalAs(UnmanagedType.LPArray)] ChunkLocation[] chunks,
            ProgressCallback callback,
            bool quickScan);

        public struct Chunk
        {
            [MarshalAs(UnmanagedType.U8)]
            public ulong weakHash;
            /// <summary>
            /// Marshalled as a null-terminated ANSI char pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string strongHash;
            [MarshalAs(UnmanagedType.U8)]
            public ulong size;
        }

        public struct ChunkLocation
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string strongHash;
            [MarshalAs(UnmanagedType.U8)]
            public ulong fileOffset;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool ProgressCallback([MarshalAs(UnmanagedType.U8)] ulong bytesProcessed);
    }
}
