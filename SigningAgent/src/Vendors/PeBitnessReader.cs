/*
 * Inspects Windows PE files on disk by reading their headers with a BinaryReader, without loading
 * them. Each of the three methods starts the same way. It checks the two-byte MZ signature,
 * follows the 32-bit offset stored at 0x3C, and checks the four-byte PE signature found there.
 * TryReadPe64Bit then maps the COFF machine field to a bitness. HasExport walks the optional
 * header, the section table and the export directory to look for a name. Each method opens its own
 * stream and turns any exception (a missing file, a negative offset, a read past the end) into its
 * failure value.
 */
using System;
using System.IO;

namespace SigningAgent.Vendors;

/// <summary>
/// Reads a DLL's PE header to tell its bitness and whether it exports a
/// given function.
/// </summary>
public static class PeBitnessReader
{
    /// <summary>
    /// True for PE32+ (64-bit), false for PE32 (32-bit), null when the
    /// file isn't a PE at all or can't be read.
    /// </summary>
    public static bool? TryReadPe64Bit(string dllPath)
    {
        // Any I/O error, bad seek or read past the end lands in the catch and yields null, so
        // callers can't tell an unreadable file from a non-PE one.
        try
        {
            using var stream = File.OpenRead(dllPath);
            using var reader = new BinaryReader(stream);

            // ReadUInt16 is little-endian, so 0x5A4D matches the bytes 'M' then 'Z' at offset 0.
            if (reader.ReadUInt16() != 0x5A4D)
            {
                return null;
            }

            stream.Seek(0x3C, SeekOrigin.Begin);
            // The DOS header field at 0x3C holds the file offset of the PE signature; a negative
            // value makes Seek throw, which ends in the catch.
            var peHeaderOffset = reader.ReadInt32();
            stream.Seek(peHeaderOffset, SeekOrigin.Begin);

            if (reader.ReadUInt32() != 0x00004550)
            {
                return null;
            }

            // Machine is the first COFF header field, right after the signature. Only 0x014C (x86)
            // and 0x8664 (x64) give an answer; any other machine value returns null.
            var machine = reader.ReadUInt16();
            return machine switch
            {
                0x014C => false,
                0x8664 => true,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when the DLL's export table lists the given name, for PE32
    /// and PE32+ images. False when it doesn't or the file can't be read.
    /// </summary>
    public static bool HasExport(string dllPath, string exportName)
    {
        try
        {
            using var stream = File.OpenRead(dllPath);
            using var reader = new BinaryReader(stream);

            if (reader.ReadUInt16() != 0x5A4D)
            {
                return false;
            }

            stream.Seek(0x3C, SeekOrigin.Begin);
            var peHeaderOffset = reader.ReadInt32();
            stream.Seek(peHeaderOffset, SeekOrigin.Begin);

            if (reader.ReadUInt32() != 0x00004550)
            {
                return false;
            }

            // COFF header: Machine is skipped, then NumberOfSections is read; the 12-byte seek
            // passes TimeDateStamp, PointerToSymbolTable and NumberOfSymbols, and Characteristics
            // after SizeOfOptionalHeader is discarded.
            reader.ReadUInt16();
            var numberOfSections = reader.ReadUInt16();
            stream.Seek(4 + 4 + 4, SeekOrigin.Current);
            var optionalHeaderSize = reader.ReadUInt16();
            reader.ReadUInt16();

            // Kept because both the export data directory and the section table are located
            // relative to the start of the optional header.
            var optionalHeaderOffset = stream.Position;
            var magic = reader.ReadUInt16();

            // The export directory is the first data directory entry. Its RVA sits 96 bytes into a
            // PE32 (0x10B) optional header and 112 bytes into a PE32+ (0x20B) one, because the
            // 64-bit fields before it are wider; any other magic gives false.
            var exportDataDirectoryRvaOffset = magic switch
            {
                0x10B => 96,
                0x20B => 112,
                _ => -1,
            };
            if (exportDataDirectoryRvaOffset < 0)
            {
                return false;
            }

            stream.Seek(optionalHeaderOffset + exportDataDirectoryRvaOffset, SeekOrigin.Begin);
            var exportTableRva = reader.ReadUInt32();
            // An RVA of zero means the image has no export table.
            if (exportTableRva == 0)
            {
                return false;
            }

            // The section table starts right after the optional header, whose length comes from
            // SizeOfOptionalHeader rather than from the magic.
            stream.Seek(optionalHeaderOffset + optionalHeaderSize, SeekOrigin.Begin);

            var sections = new (uint VirtualSize, uint VirtualAddress, uint RawDataPointer)[numberOfSections];
            for (var i = 0; i < numberOfSections; i++)
            {
                // Each section header is 40 bytes: the 8-byte name is skipped, four fields are
                // read, and the last 16 bytes are skipped so the next pass starts on the next
                // header.
                stream.Seek(8, SeekOrigin.Current);
                var virtualSize = reader.ReadUInt32();
                var virtualAddress = reader.ReadUInt32();
                var rawSize = reader.ReadUInt32();
                var rawDataPointer = reader.ReadUInt32();
                stream.Seek(16, SeekOrigin.Current);
                // The larger of the virtual and raw sizes becomes the section's range, so an RVA
                // inside either size counts as part of the section.
                sections[i] = (Math.Max(virtualSize, rawSize), virtualAddress, rawDataPointer);
            }

            // Maps an RVA to a file offset through the section that holds it. Example: a section
            // at VirtualAddress 0x2000 with RawDataPointer 0x600 maps RVA 0x2150 to offset 0x750.
            // It returns null when no section holds the RVA.
            long? ToOffset(uint rva)
            {
                foreach (var (virtualSize, virtualAddress, rawDataPointer) in sections)
                {
                    if (rva >= virtualAddress && rva < virtualAddress + virtualSize)
                    {
                        return rva - virtualAddress + rawDataPointer;
                    }
                }
                return null;
            }

            if (ToOffset(exportTableRva) is not { } directoryOffset)
            {
                return false;
            }

            // NumberOfNames sits at offset 24 of the export directory; AddressOfFunctions after it
            // is skipped, and AddressOfNames, an RVA to an array of name RVAs, is read.
            stream.Seek(directoryOffset + 24, SeekOrigin.Begin);
            var numberOfNames = reader.ReadUInt32();
            reader.ReadUInt32();
            var namesAddressRva = reader.ReadUInt32();
            // The 100,000 cap bounds the array allocated below, so a corrupt count can't request a
            // huge buffer; an unmappable names array also gives false.
            if (numberOfNames > 100_000 || ToOffset(namesAddressRva) is not { } namesOffset)
            {
                return false;
            }

            var nameRvas = new uint[numberOfNames];
            stream.Seek(namesOffset, SeekOrigin.Begin);
            for (var i = 0; i < numberOfNames; i++)
            {
                nameRvas[i] = reader.ReadUInt32();
            }

            // The buffer holds the name plus one byte so the terminating zero can be checked. For
            // "C_GetFunctionList" (17 bytes) 18 bytes are read, and an export named
            // "C_GetFunctionListA" fails because its 18th byte is 'A', not 0.
            var exportNameBytes = System.Text.Encoding.ASCII.GetBytes(exportName);
            var buffer = new byte[exportNameBytes.Length + 1];
            foreach (var nameRva in nameRvas)
            {
                // A name RVA outside every section is skipped rather than ending the search.
                if (ToOffset(nameRva) is not { } nameOffset)
                {
                    continue;
                }

                stream.Seek(nameOffset, SeekOrigin.Begin);
                // A short read near the end of the file also counts as no match.
                if (stream.Read(buffer, 0, buffer.Length) != buffer.Length ||
                    buffer[^1] != 0 ||
                    !buffer.AsSpan(0, exportNameBytes.Length).SequenceEqual(exportNameBytes))
                {
                    continue;
                }

                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the file starts with an MZ header pointing at a
    /// PE signature.</summary>
    public static bool LooksLikeNativePe(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (reader.ReadUInt16() != 0x5A4D)
            {
                return false;
            }

            stream.Seek(0x3C, SeekOrigin.Begin);
            var peHeaderOffset = reader.ReadInt32();
            stream.Seek(peHeaderOffset, SeekOrigin.Begin);
            // Only the two signatures are checked; the machine type and optional header are not
            // read, so a PE of any architecture passes.
            return reader.ReadUInt32() == 0x00004550;
        }
        catch
        {
            return false;
        }
    }

}
