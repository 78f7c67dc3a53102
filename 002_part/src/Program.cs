/*
 * Raises the slot count of the PlayerData type in a .NET assembly by rewriting integer constants
 * in its IL with Mono.Cecil. Main checks the arguments, loads the assembly into memory, then runs
 * PatchStart on Init and PatchFloor on PrepareForGame. It saves only if both report changes.
 * IsInt, ReadInt and WriteInt recognise, read and replace constant-load instructions. The patched
 * assembly is written to a temp file that is then moved over the original.
 */
using System;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Linq;

// Usage: bag-size.exe <path-to-Assembly-CSharp.dll> <slots>
// Assembly-CSharp.dll may be the live GameAssembly file and may still be loaded.
// Do not truncate or stream-write it in place.
// Exit codes:
//   0 managed slot instructions patched in memory and file replaced
//   2 usage or range error
//   3 pattern not found, no managed IL changed
//   4 IO error
internal class Program
{
    private static int Main(string[] args) {
        if (args.Length != 2) return 2;
        string path = args[0];
        int size;
        // Values from 128 to 240 do not fit a signed byte, so WriteInt stores them as the full
        // ldc.i4 form.
        if (!int.TryParse(args[1], out size) || size < 16 || size > 240) return 2;

        var resolver = new DefaultAssemblyResolver();
        // Adds the target's own folder so that the assemblies it references can be found.
        resolver.AddSearchDirectory(Path.GetDirectoryName(path)!);

        string temp = path + ".writing";
        // InMemory loads the whole assembly into memory, so the source file is not held open while
        // the temp copy is written and then moved over it.
        var reader = new ReaderParameters { AssemblyResolver = resolver, InMemory = true };
        using (var assembly = AssemblyDefinition.ReadAssembly(path, reader))
        {
            // First throws when no type matches, so a missing PlayerData leads to an exception
            // rather than exit code 3.
            var player = assembly.MainModule.Types.First(t => t.Name == "PlayerData");
            int start = PatchStart(player, size);
            int floor = PatchFloor(player, size);

            // Edits so far exist only in memory, and returning before Write leaves the file on
            // disk untouched.
            if (start == 0 || floor == 0) return 3;

            try { assembly.Write(temp); }
            catch (IOException) { return 4; }
        }

        // The temp file replaces the target on success and is removed on failure. A failed
        // cleanup is ignored so the exit code stays 4.
        try { File.Move(temp, path, overwrite: true); }
        catch (IOException) { try { File.Delete(temp); } catch (IOException) { } return 4; }
        Console.WriteLine("ok");
        return 0;

        int PatchStart(TypeDefinition player, int size)
        {
            var init = player.Methods.First(m => m.Name == "Init" && m.Parameters.Count == 0 && m.HasBody);
            int n = 0;

            foreach (var inst in init.Body.Instructions)
            {
                if (inst.OpCode != OpCodes.Ldstr || (string)inst.Operand != "inventory") continue;

                Instruction current = inst.Next;
                Instruction? size_instruction = null;

                // Looks at up to four instructions after the string and keeps the last integer
                // constant seen. For example, ldstr "inventory"; ldc.i4.s 24; newobj
                // Inventory::.ctor has 24 replaced.
                for (int i = 0; i < 4 && current is not null; i++, current = current.Next)
                {
                    if (IsInt(current)) size_instruction = current;
                    if (current.OpCode != OpCodes.Newobj) continue;

                    // A constructor of any other type, or no constant before the newobj, ends the
                    // search for this string.
                    if (current.Operand is not MethodReference { DeclaringType.Name: "Inventory" } ||
                        size_instruction is null) break;

                    WriteInt(size_instruction, size);
                    n++;
                    break;
                }
            }

            return n;
        }

        int PatchFloor(TypeDefinition player, int size)
        {
            var method = player.Methods.First(m => m.Name == "PrepareForGame" && m.Parameters.Count == 0 && m.HasBody);
            Instruction? read = null, write = null;

            foreach (var inst in method.Body.Instructions)
            {
                if (inst.OpCode != OpCodes.Callvirt && inst.OpCode != OpCodes.Call) continue;
                if (inst.Operand is not MethodReference method_reference) continue;

                if (method_reference.Name == "get_InventorySize")
                {
                    var current = inst.Next;
                    // Takes the first integer constant within three instructions after the getter
                    // call as the value compared against.
                    for (int i = 0; i < 3 && current is not null; i++, current = current.Next)
                        if (IsInt(current)) { read = current; break; }
                }

                // The setter's argument must be the constant loaded just before the call.
                if (method_reference.Name == "set_InventorySize" && inst.Previous is not null && IsInt(inst.Previous))
                    write = inst.Previous;
            }

            if (read is null || write is null) return 0;
            // Both constants must agree, such as 24 read and 24 written. Otherwise nothing is
            // patched and 0 reports failure.
            if (ReadInt(read) != ReadInt(write)) return 0;

            WriteInt(read, size);
            WriteInt(write, size);

            // Returns the count of rewritten instructions.
            return 2;
        }

        static bool IsInt(Instruction ins) =>
            ins.OpCode == OpCodes.Ldc_I4 || ins.OpCode == OpCodes.Ldc_I4_S ||
            ins.OpCode == OpCodes.Ldc_I4_0 || ins.OpCode == OpCodes.Ldc_I4_1 ||
            ins.OpCode == OpCodes.Ldc_I4_2 || ins.OpCode == OpCodes.Ldc_I4_3 ||
            ins.OpCode == OpCodes.Ldc_I4_4 || ins.OpCode == OpCodes.Ldc_I4_5 ||
            ins.OpCode == OpCodes.Ldc_I4_6 || ins.OpCode == OpCodes.Ldc_I4_7 ||
            ins.OpCode == OpCodes.Ldc_I4_8 || ins.OpCode == OpCodes.Ldc_I4_M1;

        static int ReadInt(Instruction ins)
        {
            if (ins.OpCode == OpCodes.Ldc_I4) return (int)ins.Operand;
            // Cecil stores the short form's operand as an sbyte, so it must be unboxed as sbyte
            // before widening.
            if (ins.OpCode == OpCodes.Ldc_I4_S) return (sbyte)ins.Operand;
            if (ins.OpCode == OpCodes.Ldc_I4_M1) return -1;
            if (ins.OpCode == OpCodes.Ldc_I4_0) return 0;
            if (ins.OpCode == OpCodes.Ldc_I4_1) return 1;
            if (ins.OpCode == OpCodes.Ldc_I4_2) return 2;
            if (ins.OpCode == OpCodes.Ldc_I4_3) return 3;
            if (ins.OpCode == OpCodes.Ldc_I4_4) return 4;
            if (ins.OpCode == OpCodes.Ldc_I4_5) return 5;
            if (ins.OpCode == OpCodes.Ldc_I4_6) return 6;
            if (ins.OpCode == OpCodes.Ldc_I4_7) return 7;
            if (ins.OpCode == OpCodes.Ldc_I4_8) return 8;
            // Any instruction that is not a constant load reads as 0.
            return 0;
        }

        static void WriteInt(Instruction ins, int value)
        {
            // Picks the short form for -128 to 127, so 100 becomes ldc.i4.s 100 while 200 becomes
            // ldc.i4 200.
            if (value >= sbyte.MinValue && value <= sbyte.MaxValue)
            {
                ins.OpCode = OpCodes.Ldc_I4_S;
                ins.Operand = (sbyte)value;
            }
            else
            {
                ins.OpCode = OpCodes.Ldc_I4;
                ins.Operand = value;
            }
        }
    }
}
