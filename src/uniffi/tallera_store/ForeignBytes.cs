/*
 * Sequential layout fixes the field order, so the length must stay before the data pointer.
 */
namespace uniffi.tallera_store;

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct ForeignBytes {
    public int length;
    public nint data;
}
