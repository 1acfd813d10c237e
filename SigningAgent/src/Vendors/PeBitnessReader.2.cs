namespace SigningAgent.Vendors;

/// <summary>
/// Minimal PE header reader to determine if a DLL is 64-bit or 32-bit.
/// Reads the offset at 0x3C to find "PE\0\0", then reads the Machine field (2 bytes):
///   0x8664 = x64, 0x014C = x86 (32-bit).
/// </summary>
public static class PeBitnessReader
{
    private const ushort ImageFileMachine_I386 = 0x014C;
    private const ushort ImageFileMachine_AMD64 = 0x8664;

    /// <summary>
    /// Returns:
    /// - true  → 64-bit PE (Machine = x64)
    /// - false → 32-bit PE (Machine = i386)
    /// - null  → not a PE, other machine type, or couldn't read
    /// </summary>
    public static bool? TryReadPe64Bit(string dllPath)
    {
        // Any IO failure, including a missing, locked or truncated file, is reported as null
        // rather than thrown, so callers treat unreadable as unknown bitness.
        try
        {
            using var fs = File.OpenRead(dllPath);
            using var br = new BinaryReader(fs);

            // Check DOS MZ signature
            if (br.ReadUInt16() != 0x5A4D) return null;

            // Seek to e_lfanew (PE header offset at 0x3C)
            fs.Seek(0x3C, SeekOrigin.Begin);
            // e_lfanew is read as a signed int; a negative or out-of-range value makes the
            // following Seek or read throw, which the catch turns into null.
            int peOffset = br.ReadInt32();

            // Seek to PE header
            fs.Seek(peOffset, SeekOrigin.Begin);

            // Read "PE\0\0" signature
            if (br.ReadUInt32() != 0x00004550) return null;

            // Machine is the first field after the four-byte signature, so no extra seek is needed
            // here.
            ushort machine = br.ReadUInt16();
            return machine switch
            {
                ImageFileMachine_AMD64 => true,
                ImageFileMachine_I386 => false,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Quick check: does the file look like a native DLL at all?</summary>
    public static bool LooksLikeNativePe(string path)
    {
        // Same header walk as TryReadPe64Bit but ignores the machine type, so an ARM64 DLL returns
        // true here and null there.
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            if (br.ReadUInt16() != 0x5A4D) return false;
            fs.Seek(0x3C, SeekOrigin.Begin);
            int peOffset = br.ReadInt32();
            fs.Seek(peOffset, SeekOrigin.Begin);
            return br.ReadUInt32() == 0x00004550;
        }
        catch
        {
            return false;
        }
    }
}
