using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class ProgramTests
{
    static readonly MethodInfo entryPoint = Assembly.Load("Program").EntryPoint;
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    static string Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { entryPoint.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    static byte[] Key() =>
        (byte[])entryPoint.DeclaringType.GetField("encKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void VersionPrintsToolVersion()
    {
        Assert.Equal("V0.0.1", Run("version").Trim());
    }

    [Fact]
    public void BinFileIsEncryptedByPositionAndKey()
    {
        string input = Path.Combine(dir, "IN.bin"), output = Path.Combine(dir, "OUT.bin");
        byte[] plain = Enumerable.Range(0, 45).Select(i => (byte)(0xF0 + i)).ToArray();
        File.WriteAllBytes(input, plain);

        Run(input, "-o", output);

        byte[] key = Key();
        byte[] expected = plain.Select((b, i) => (byte)((byte)(b + i % 20) ^ key[i % 20])).ToArray();
        Assert.Equal(expected, File.ReadAllBytes(output));
    }

    [Fact]
    public void MissingInputWritesEmptyOutput()
    {
        string output = Path.Combine(dir, "OUT.bin");

        Run(Path.Combine(dir, "missing.bin"), "-o", output);

        Assert.Empty(File.ReadAllBytes(output));
    }
}
