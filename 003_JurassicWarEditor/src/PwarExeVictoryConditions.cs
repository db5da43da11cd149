/*
 * Reads PWAR.EXE into memory, finds the victory table by turning a runtime address into a file
 * offset through the LE header and object table, and labels each uint32 entry.
 * TryReadVictoryConditions checks its inputs, maps VictoryTableAddress and reads as many entries
 * as both mapCount and the remaining file bytes allow. It also tries to read an 8-byte
 * required-item table; if that fails, only one label falls back to generic text. Each address
 * lookup parses the header and object table again. Errors come back as false plus a message, not
 * as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JurassicWar.Editor;

/// <summary>
/// Reads victory condition entries from the LE module's victory table
/// and maps them to known label names.
///
/// Each entry is a uint32 function address in runtime address space.
/// </summary>
internal static class PwarExeVictoryConditions
{
    /// <summary>
    /// Index is the entry's position in the table, which is also the map's position.
    /// </summary>
    internal sealed record VictoryConditionInfo(int Index, uint FunctionAddress, string Label)
    {
        /// <summary>
        /// For example, Label "Unknown" with address 0x17989 gives "Unknown (0x00017989)".
        /// </summary>
        public string Display => $"{Label} (0x{FunctionAddress:X8})";
    }

    // Victory table in runtime address space.
    private const uint VictoryTableAddress = 0x00036A60;
    /// <summary>
    /// ResolveLabel adds this to any address below it, so a table value of 0x7989 and one of
    /// 0x17989 hit the same switch case.
    /// </summary>
    private const uint FunctionAddressBias = 0x00010000;
    /// <summary>
    /// Mapped through the same LE lookup as the victory table; it holds one item byte per tribe.
    /// </summary>
    private const uint RequiredItemTableAddress = 0x00036C54;
    /// <summary>
    /// Byte i of the item table belongs to tribe index i, for tribes 0 to 7.
    /// </summary>
    private const int RequiredItemCount = 8;

    /// <summary>
    /// Tries to read all victory condition entries from PWAR.EXE.
    /// </summary>
    public static bool TryReadVictoryConditions(
        string exePath,
        int mapCount,
        out IReadOnlyList<VictoryConditionInfo> conditions,
        out string? error
    )
    {
        // Both outputs are set before any return, so a failed call still hands back an empty list.
        conditions = Array.Empty<VictoryConditionInfo>();
        error = null;

        if (string.IsNullOrWhiteSpace(exePath))
        {
            error = "PWAR.EXE path is empty.";
            return false;
        }

        if (!File.Exists(exePath))
        {
            error = "PWAR.EXE not found.";
            return false;
        }

        // mapCount is an upper bound on the entries read, not a guaranteed count.
        if (mapCount <= 0)
        {
            error = "No maps to read.";
            return false;
        }

        try
        {
            byte[] exeBytes = File.ReadAllBytes(exePath);
            if (!TryMapAddressToFileOffset(exeBytes, VictoryTableAddress, out int tableOffset, out error))
                return false;

            // Ensure there are enough entries.
            int maxEntries = (exeBytes.Length - tableOffset) / 4;
            // The mapping keeps tableOffset inside the file, so the count only drops to zero when
            // fewer than 4 bytes remain. For example, with 10 bytes left maxEntries is 2, and
            // mapCount 5 then reads 2 entries.
            int entryCount = Math.Min(mapCount, Math.Max(0, maxEntries));
            if (entryCount <= 0)
            {
                error = "Victory table offset is outside file bounds.";
                return false;
            }

            var results = new List<VictoryConditionInfo>(entryCount);
            // Null here makes the required-item condition fall back to a generic label instead of
            // failing the whole read.
            byte[]? requiredItems = TryReadRequiredItems(exeBytes);

            for (int i = 0; i < entryCount; i++)
            {
                int entryOffset = tableOffset + i * 4;
                // BitConverter reads in the host's byte order.
                uint funcAddr = BitConverter.ToUInt32(exeBytes, entryOffset);
                string label = ResolveLabel(funcAddr, requiredItems);
                results.Add(new VictoryConditionInfo(i, funcAddr, label));
            }

            conditions = results;
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, such as I/O errors, a bad LE header or an overflow, turns into error
            // text.
            error = ex.Message;
            return false;
        }
    }

    private static bool TryMapAddressToFileOffset(
        byte[] exeBytes,
        uint address,
        out int fileOffset,
        out string? error
    )
    {
        fileOffset = 0;
        error = null;

        try
        {
            LeHeader le = ParseLeHeader(exeBytes);
            IReadOnlyList<LeObjectInfo> objects = ReadObjects(exeBytes, le);

            // Objects are checked in table order, and the first one whose range holds the address
            // is used.
            foreach (LeObjectInfo obj in objects)
            {
                uint start = obj.BaseAddress;
                uint end = obj.BaseAddress + obj.VirtualSize;
                // The range is half-open: end itself falls outside the object.
                if (address < start || address >= end)
                    continue;

                // PageMapIndex counts from 1, and the object's pages are treated as contiguous in
                // the data pages area. For example, data pages at 0x1000, index 3, page size
                // 0x1000 and address start+0x60 give 0x1000 + 2*0x1000 + 0x60 = 0x3060.
                long mapped =
                    le.DataPagesOffset + (long)(obj.PageMapIndex - 1u) * le.PageSize + (address - start);
                if (mapped < 0 || mapped >= exeBytes.Length)
                {
                    error = "Computed victory table offset is outside the EXE bounds.";
                    return false;
                }

                fileOffset = (int)mapped;
                return true;
            }

            error = "Victory table address is not inside any LE object.";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string ResolveLabel(uint funcAddress, byte[]? requiredItems)
    {
        uint addr = funcAddress;
        // A value of 0x7989 becomes 0x17989 before matching; values already at or above the bias
        // pass through unchanged.
        if (addr < FunctionAddressBias)
            addr += FunctionAddressBias;

        // Several addresses share the same label, and any unlisted address yields "Unknown".
        return addr switch
        {
            0x00017989 => "Food victory: total food across active units >= 3000",
            0x000179D6 => "Food victory + Tyrano units eliminated",
            0x00017A19 => BuildingLabel(0x1b) + " >= 3 and " + BuildingLabel(0x23) + " >= 3",
            0x00017A3D => BuildingLabel(0x1b) + " >= 2 and " + BuildingLabel(0x1f) + " >= 2",
            0x00017A61 => BuildingLabel(0x22) + " >= 2 and " + BuildingLabel(0x1e) + " >= 4",
            0x00017A85 => $"{BuildingLabel(0x1c)} + {BuildingLabel(0x1d)} >= 4 and {BuildingLabel(0x1b)} >= 3",
            0x00017AAF => BuildingLabel(0x1b) + " >= 3 and " + BuildingLabel(0x20) + " >= 3",
            0x00017AD3 => $"{BuildingLabel(0x1b)} >= 3 and {BuildingLabel(0x1c)} + {BuildingLabel(0x1d)} >= 2",
            0x00017AFD => $"{BuildingLabel(0x1c)} + {BuildingLabel(0x1d)} >= 3 and {BuildingLabel(0x1e)} >= 4",
            0x00017B27 => BuildingLabel(0x25) + " >= 3",
            0x00017B42 => "Eliminate " + GameNames.GetTribeLabel(0x01) + " (no units)",
            0x00017B59 => "Eliminate " + GameNames.GetTribeLabel(0x00) + " (no units)",
            0x00017B70 => "Eliminate " + GameNames.GetTribeLabel(0x03) + " (no units)",
            0x00017B87 => "Eliminate " + GameNames.GetTribeLabel(0x02) + " (no units)",
            0x00017B9E => "Eliminate " + GameNames.GetTribeLabel(0x05) + " (no units)",
            0x00017BB5 => "Eliminate " + GameNames.GetTribeLabel(0x04) + " (no units)",
            0x00017BCC => "Eliminate " + GameNames.GetTribeLabel(0x07) + " (no units)",
            0x00017BE3 => "Eliminate " + GameNames.GetTribeLabel(0x06) + " (no units)",
            0x00017BFA => BuildRequiredItemLabel(requiredItems),
            0x00017C79 => "Capture required building (mission target)",
            0x00017CA9 => "Eliminate target classes: Tyrannosaurus, Centrosaurus, Stauricosaurus, Mammoth",
            0x00017CDE => "Capture both required buildings (mission target)",
            0x00017D26 => "NetMenu_TerminateAllEnemies",
            0x00017D28 => "NetMenu_TerminateAllEnemies",
            0x00017D59 => "NetMenu_TerminateAllEnemies",
            0x00017D5C => "NetMenu_TerminateAllEnemies",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Turns building ids into names through GameNames.
    /// </summary>
    private static string BuildingLabel(int id)
    {
        return GameNames.GetBuildingLabelHex(id);
    }

    private static string BuildRequiredItemLabel(byte[]? requiredItems)
    {
        // TryReadRequiredItems returns either null or exactly RequiredItemCount bytes; the length
        // check also covers any shorter array.
        if (requiredItems == null || requiredItems.Length < RequiredItemCount)
            return "Has required item (controller-specific)";

        List<string> parts = new();
        // Builds one "tribe: item" pair for each tribe index, joined with commas.
        for (int i = 0; i < RequiredItemCount; i++)
        {
            byte item = requiredItems[i];
            string tribe = GameNames.GetTribeLabel(i);
            string itemName = GameNames.GetItemLabel(item);
            parts.Add(tribe + ": " + itemName);
        }

        return "Has required item (" + string.Join(", ", parts) + ")";
    }

    private static byte[]? TryReadRequiredItems(byte[] exeBytes)
    {
        // The mapping error is thrown away, because null alone tells the caller the table is
        // missing.
        if (!TryMapAddressToFileOffset(exeBytes, RequiredItemTableAddress, out int offset, out string? _))
            return null;

        // Makes sure all 8 bytes lie inside the file before copying.
        if (offset < 0 || offset + RequiredItemCount > exeBytes.Length)
            return null;

        var result = new byte[RequiredItemCount];
        Buffer.BlockCopy(exeBytes, offset, result, 0, RequiredItemCount);
        return result;
    }

    /// <summary>
    /// Removes the bias only from addresses in [0x10000, 0x20000), so 0x17989 becomes 0x7989 and
    /// 0x30000 stays as it is.
    /// </summary>
    private static uint NormalizeFunctionAddress(uint functionAddress)
    {
        if (
            functionAddress >= FunctionAddressBias
            && functionAddress < FunctionAddressBias * 2
        )
        {
            return functionAddress - FunctionAddressBias;
        }

        return functionAddress;
    }

    /// <summary>
    /// ObjectTableOffset is relative to the LE header, while DataPagesOffset is used as an absolute
    /// file offset.
    /// </summary>
    private sealed record LeHeader(
        int LeFileOffset,
        uint PageSize,
        uint DataPagesOffset,
        uint ObjectTableOffset,
        uint ObjectCount
    );

    private sealed record LeObjectInfo(
        uint BaseAddress,
        uint VirtualSize,
        uint PageMapIndex,
        uint PageCount
    );

    private static LeHeader ParseLeHeader(byte[] exeBytes)
    {
        // At least 0x40 bytes are needed to read the dword at 0x3C.
        if (exeBytes.Length < 0x40)
            throw new InvalidOperationException("PWAR.EXE is too small to contain a valid LE header.");

        // The dword at 0x3C of the DOS header gives the file offset of the LE header.
        int leFileOffset = BitConverter.ToInt32(exeBytes, 0x3C);
        // Requiring 0x90 bytes of header keeps every following field read, the last one at +0x80,
        // inside the array.
        if (leFileOffset < 0 || leFileOffset + 0x90 > exeBytes.Length)
            throw new InvalidOperationException("PWAR.EXE LE header is out of range.");

        // The LE header must start with the signature bytes 'L' 'E'.
        if (exeBytes[leFileOffset] != (byte)'L' || exeBytes[leFileOffset + 1] != (byte)'E')
            throw new InvalidOperationException("PWAR.EXE is not an LE executable.");

        // The fields read are page size at +0x28, object table at +0x40, object count at +0x44 and
        // data pages offset at +0x80.
        uint pageSize = BitConverter.ToUInt32(exeBytes, leFileOffset + 0x28);
        uint dataPagesOffset = BitConverter.ToUInt32(
            exeBytes,
            leFileOffset + 0x80
        );
        uint objectTableOffset = BitConverter.ToUInt32(
            exeBytes,
            leFileOffset + 0x40
        );
        uint objectCount = BitConverter.ToUInt32(exeBytes, leFileOffset + 0x44);

        // Bounds checks reject a zero or oversized page size (above 64 KiB) and an object count of
        // 0 or above 256.
        if (pageSize == 0 || pageSize > 0x10000)
            throw new InvalidOperationException("PWAR.EXE has an invalid LE page size.");
        if (objectCount == 0 || objectCount > 0x100)
            throw new InvalidOperationException("PWAR.EXE has an invalid LE object count.");

        return new LeHeader(
            leFileOffset,
            pageSize,
            dataPagesOffset,
            objectTableOffset,
            objectCount
        );
    }

    private static List<LeObjectInfo> ReadObjects(byte[] exeBytes, LeHeader le)
    {
        var list = new List<LeObjectInfo>((int)le.ObjectCount);
        // Overflow throws OverflowException here, which the caller's catch turns into an error.
        int objectTableFileOffset = checked(le.LeFileOffset + (int)le.ObjectTableOffset);
        // Each object record is 24 bytes, and the whole table must fit inside the file.
        if (
            objectTableFileOffset < 0
            || objectTableFileOffset + ((int)le.ObjectCount * 24) > exeBytes.Length
        )
        {
            throw new InvalidOperationException("LE object table offset is out of range.");
        }

        for (int i = 0; i < (int)le.ObjectCount; i++)
        {
            int rec = objectTableFileOffset + (i * 24);
            // Virtual size is at +0, base address at +4, page map index at +12 and page count at
            // +16; the other fields are not read.
            uint virtualSize = BitConverter.ToUInt32(exeBytes, rec + 0);
            uint baseAddress = BitConverter.ToUInt32(exeBytes, rec + 4);
            uint pageMapIndex = BitConverter.ToUInt32(exeBytes, rec + 12);
            uint pageCount = BitConverter.ToUInt32(exeBytes, rec + 16);
            // Objects with no pages are left out, so an address inside one never maps.
            if (pageCount == 0)
                continue;

            list.Add(new LeObjectInfo(baseAddress, virtualSize, pageMapIndex, pageCount));
        }

        return list;
    }
}
