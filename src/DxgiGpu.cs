/*
 * Lists the machine's graphics adapters by creating a DXGI factory through P/Invoke and calling
 * its COM methods through vtable function pointers turned into delegates, without COM interop
 * interfaces. Enumerate walks adapter indexes from zero until a call fails, reads each description
 * and drops Microsoft's software rasterizer. It releases each adapter and the factory it obtained.
 * Any exception is logged, and whatever was collected so far is returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace windows_webview {

    // ============================================================
    // 物理 GPU 列挙ヘルパー（DXGI IDXGIFactory1 / IDXGIAdapter1）
    //
    //   IDXGIFactory1::EnumAdapters1 で GPU を直接列挙する。
    //
    //   Microsoft 基本描画アダプター (WARP) を除外し、
    //   存在する物理 GPU の名前一覧を返す。
    // ============================================================
    public static class DxgiGpu {

        public class Adapter {
            /// <summary>
            /// Position in the returned list after filtering, not the DXGI index: if index 1 were
            /// skipped, the adapter at index 2 would get Id 1.
            /// </summary>
            public int    Id;
            public string Name;
            public ulong  DedicatedVideoMemory;
        }

        /// <summary>
        /// Mirrors DXGI_ADAPTER_DESC1 field by field; Description is a fixed 128-character UTF-16
        /// buffer and the SIZE_T members use UIntPtr so their width follows the process bitness,
        /// otherwise every later field would be read at the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DxgiAdapterDesc1 {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint   VendorId;
            public uint   DeviceId;
            public uint   SubSysId;
            public uint   Revision;
            public UIntPtr DedicatedVideoMemory;
            public UIntPtr DedicatedSystemMemory;
            public UIntPtr SharedSystemMemory;
            public Luid   AdapterLuid;
            public uint   Flags;
        }

        private struct Luid { public uint LowPart; public int HighPart; }

        [DllImport("dxgi.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr ppFactory);

        // COM 呼び出し (vtable スロット番号依存)
        // IDXGIFactory1::EnumAdapters1 (スロット 12: IUnknown 3 + IDXGIObject 4 + IDXGIFactory 5)
        // IDXGIAdapter1::GetDesc1     (スロット 10: IUnknown 3 + IDXGIObject 4 + IDXGIAdapter 3)
        private delegate int EnumAdapters1Delegate(IntPtr factory, uint adapterIndex, out IntPtr adapter);
        private delegate int GetDesc1Delegate(IntPtr adapter, out DxgiAdapterDesc1 desc);

        private static readonly Guid IID_IDXGIFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");

        // 除外対象の Microsoft 基本描画アダプター (WARP)。VendorId/DeviceId で判定する。
        private const uint VENDOR_MICROSOFT = 0x1414; // 5140
        private const uint DEVICE_WARP_X64  = 0x008c; // 140  (WARP adapter)
        private const uint DEVICE_WARP_X86  = 0x008d; // 141  (WARP adapter)

        public static List<Adapter> Enumerate() {
            var adapters = new List<Adapter>();
            IntPtr factory = IntPtr.Zero;
            try {
                Guid iid = IID_IDXGIFactory1;
                // A failing HRESULT or null pointer yields an empty list; the finally block skips
                // Release because factory is still zero.
                if (CreateDXGIFactory1(ref iid, out factory) != 0 || factory == IntPtr.Zero) {
                    return adapters;
                }

                var enumAdapters1 = GetVTableDelegate<EnumAdapters1Delegate>(factory, 12);
                uint index = 0;
                while (true) {
                    IntPtr adapter;
                    int hr = enumAdapters1(factory, index, out adapter);
                    // Any failing HRESULT ends the walk, so indexes past an error are never tried.
                    if (hr != 0) break; // DXGI_ERROR_NOT_FOUND (0x887A0002) が終端
                    try {
                        var getDesc1 = GetVTableDelegate<GetDesc1Delegate>(adapter, 10);
                        DxgiAdapterDesc1 desc;
                        // When GetDesc1 fails the adapter is skipped, but it is still released
                        // below.
                        if (getDesc1(adapter, out desc) == 0) {
                            // Microsoft 基本描画アダプター (WARP) は除外する。
                            bool isWarp = desc.VendorId == VENDOR_MICROSOFT
                                          && (desc.DeviceId == DEVICE_WARP_X64 || desc.DeviceId == DEVICE_WARP_X86);
                            if (!isWarp) {
                                adapters.Add(new Adapter {
                                    Id = adapters.Count,
                                    Name = desc.Description.Trim(),
                                    DedicatedVideoMemory = desc.DedicatedVideoMemory.ToUInt64()
                                });
                            }
                        }
                    } finally {
                        // Balances the reference EnumAdapters1 handed out, even if GetDesc1
                        // throws.
                        Marshal.Release(adapter);
                    }
                    index++;
                }
            } catch (Exception ex) {
                new Util().MyLog("DxgiGpu.Enumerate exception: " + ex.Message);
            } finally {
                if (factory != IntPtr.Zero) Marshal.Release(factory);
            }
            return adapters;
        }

        // COM オブジェクトの vtable から指定スロットの関数ポインタを取得してデリゲート化する
        private static T GetVTableDelegate<T>(IntPtr comObject, int slot) where T : class {
            IntPtr vtable = Marshal.ReadIntPtr(comObject);
            // The first pointer in a COM object is its vtable; each slot is pointer-sized, so slot
            // 12 in a 64-bit process sits at byte offset 96.
            IntPtr fnPtr = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer<T>(fnPtr);
        }
    }
}
