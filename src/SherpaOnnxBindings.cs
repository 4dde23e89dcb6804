// SherpaOnnxBindings.cs — P/Invoke declarations for the sherpa-onnx C API.
//
// Handles are IntPtr; don't "fix" them into int.

using System;
using System.Runtime.InteropServices;

namespace SherpaOnnx
{
    /// <summary>
    /// The callback delegates below are Cdecl to match the C signatures; a delegate handed to
    /// native code must stay referenced until its last callback, or the garbage collector may
    /// reclaim it.
    /// </summary>
    static class Dll
    {
        public const string Filename = "sherpa-onnx-c-api"; // -> sherpa-onnx-c-api.dll / libsherpa-onnx-c-api.so
    }

   // Signature: int32_t (*OfflineTtsCallback)(const float* samples, int32_t n).
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate int OfflineTtsCallback(IntPtr samples, int n);

   // Progress variant.
   // Signature: int32_t (*OfflineTtsCallbackProgress)(const float* samples, int32_t n, float progress).
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OfflineTtsCallbackProgress(IntPtr samples, int n, float progress);

    // Progress variant with a user-data pointer passed back as arg. Signature:
    //   int32_t (*OfflineTtsCallbackProgressWithArg)(const float* samples, int32_t n,
    //                                                float progress, void* arg);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OfflineTtsCallbackProgressWithArg(IntPtr samples, int n,
                                                          float progress, IntPtr arg);
}
