/*
 * Runs the bag-size tool on fresh copies of Assembly-CSharp.dll and checks the patched code with
 * Mono.Cecil. A successful run must rewrite every slot constant, and bad arguments, a changed code
 * pattern and a failed write must each give their own exit code.
 */
using System.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

public class BagSizeTests
{
    internal static string Bin(string file) => Path.Combine(AppContext.BaseDirectory, file);

    /// <summary>
    /// Reads all of standard output before waiting, so a child that fills the pipe cannot block
    /// while the parent waits for it to exit.
    /// </summary>
    internal static (int Code, string Output) Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    static (int Code, string Output) BagSize(params string[] args) => Run("dotnet", [Bin("bag-size.dll"), .. args]);

    static string Copy(string name = "Assembly-CSharp.dll")
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.Copy(Bin("Assembly-CSharp.dll"), path);
        return path;
    }

    static List<Instruction> Constants(ModuleDefinition module, string method) =>
        module.GetType("PlayerData").Methods.Single(m => m.Name == method).Body.Instructions
            .Where(i => i.OpCode == OpCodes.Ldc_I4_S || i.OpCode == OpCodes.Ldc_I4).ToList();

    /// <summary>
    /// 100 fits in a signed byte, so the short opcode is expected; 200 does not, so the four-byte
    /// form is expected.
    /// </summary>
    [Theory]
    [InlineData(100, "ldc.i4.s")]
    [InlineData(200, "ldc.i4")]
    public void PatchSetsEverySlotConstant(int slots, string opcode)
    {
        string path = Copy();
        byte[] before = File.ReadAllBytes(path);
        // A handle opened before the run must still read the old bytes, so the tool has to put a
        // new file in place rather than write into the open one.
        using (var loaded = File.OpenRead(path))
        {
            Assert.Equal((0, "ok\n"), BagSize(path, slots.ToString()));
            var held = new MemoryStream();
            loaded.CopyTo(held);
            Assert.Equal(before, held.ToArray());
        }
        Assert.False(File.Exists(path + ".writing"));
        using var module = ModuleDefinition.ReadModule(path);
        var init = Constants(module, "Init");
        Assert.Equal(OpCodes.Newobj, Assert.Single(init).Next.OpCode);
        var floor = Constants(module, "PrepareForGame");
        Assert.Equal(2, floor.Count);
        Assert.All(init.Concat(floor), i =>
            Assert.Equal((opcode, slots), (i.OpCode.Name, Convert.ToInt32(i.Operand))));
    }

    [Fact]
    public void UsageOrRangeErrorLeavesFileUntouched()
    {
        string path = Copy();
        byte[] before = File.ReadAllBytes(path);
        foreach (var args in new[] { [path], [path, "many"], [path, "15"], new[] { path, "241" } })
            Assert.Equal(2, BagSize(args).Code);
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void MissingPatternIsNotPatched()
    {
        // One change makes the two constants in PrepareForGame differ, and the other alters the
        // string loaded just before the constant in Init; each must give exit code 3.
        foreach (var change in new Action<ModuleDefinition>[] {
            m => Constants(m, "PrepareForGame")[1].Operand = (sbyte)25,
            m => Constants(m, "Init")[0].Previous.Operand = "bag" })
        {
            string path = Copy();
            using (var module = ModuleDefinition.ReadModule(Bin("Assembly-CSharp.dll")))
            {
                change(module);
                module.Write(path);
            }
            byte[] before = File.ReadAllBytes(path);
            Assert.Equal(3, BagSize(path, "100").Code);
            Assert.Equal(before, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public void WriteErrorLeavesNoTempFile()
    {
        // 250 letters plus ".dll" is 254 characters, so adding ".writing" goes past the 255-byte
        // name limit of common file systems and the temporary file cannot be created.
        string path = Copy(new string('a', 250) + ".dll");
        Assert.Equal(4, BagSize(path, "100").Code);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }
}
