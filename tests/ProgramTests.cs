/*
 * Runs the Program assembly's entry point by reflection with console output captured, and checks
 * the output files against bytes computed by a local model of the cipher. In that model each byte
 * has its stream position modulo 20 added, then is XORed with the key byte at that position modulo
 * 20. The key is read from the private static field encKey. The hex test builds Intel HEX data
 * records, including checksums, and expects only data before the end record to change.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Invoke passes args as the entry point's single string[] parameter.
    /// </summary>
    static readonly MethodInfo entryPoint = Assembly.Load("Program").EntryPoint;
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    static string Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // The finally block restores the console even when the entry point throws. Invoke wraps
        // that exception in TargetInvocationException, which the missing-input test unwraps.
        try { entryPoint.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    static byte[] Encrypted(byte[] plain, int position)
    {
        var key = (byte[])entryPoint.DeclaringType.GetField("encKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // For example, a byte at position 21 gets 1 added, wrapping at the byte cast, then is
        // XORed with key[1].
        return plain.Select((b, i) => (byte)((byte)(b + (position + i) % 20) ^ key[(position + i) % 20])).ToArray();
    }

    static string DataRecord(int address, byte[] data)
    {
        // Intel HEX layout is length, big-endian 16-bit address, then record type 00 for data.
        byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, 0x00 }.Concat(data).ToArray();
        // The checksum is the two's complement of the byte sum, so all record bytes sum to zero
        // modulo 256.
        return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
    }

    /// <summary>
    /// Values wrap past 0xFF: Bytes(45, 0xF0) yields F0 through FF, then 00 through 1C.
    /// </summary>
    static byte[] Bytes(int count, int first) => Enumerable.Range(first, count).Select(i => (byte)i).ToArray();

    [Fact]
    public void VersionPrintsToolVersion()
    {
        Assert.Equal("V0.0.1", Run("version").Trim());
    }

    [Fact]
    public void BinFileIsEncryptedByPositionAndKey()
    {
        string input = Path.Combine(dir, "IN.bin"), output = Path.Combine(dir, "OUT.bin");
        byte[] plain = Bytes(45, 0xF0);
        File.WriteAllBytes(input, plain);

        Run(input, "-o", output);

        Assert.Equal(Encrypted(plain, 0), File.ReadAllBytes(output));
    }

    [Fact]
    public void HexFileDataRecordsAreEncryptedUntilHighAddressRecord()
    {
        string input = Path.Combine(dir, "IN.hex"), output = Path.Combine(dir, "OUT.hex");
        byte[] first = Bytes(16, 0xF0), second = Bytes(8, 0x30), afterHigh = Bytes(4, 0x10);
        File.WriteAllLines(input, new[]
        {
            ":020000040800F2", DataRecord(0x0000, first), DataRecord(0x0010, second),
            ":00000001FF", ":020000041000EA", DataRecord(0x0000, afterHigh),
        });

        Run(input, "-o", output);

        Assert.Equal(new[]
        {
            ":020000040800F2", DataRecord(0x0000, Encrypted(first, 0)), DataRecord(0x0010, Encrypted(second, 16)),
            ":00000001FF", ":020000041000EA", DataRecord(0x0000, afterHigh),
        }, File.ReadAllLines(output));
    }

    [Fact]
    public void MissingInputIsReportedAndWritesNoOutput()
    {
        string output = Path.Combine(dir, "OUT.bin");

        var error = Assert.Throws<TargetInvocationException>(() => Run(Path.Combine(dir, "missing.bin"), "-o", output));

        Assert.IsType<FileNotFoundException>(error.InnerException);
        Assert.False(File.Exists(output));
    }
}
