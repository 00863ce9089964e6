/*
 * Builds a list of byte edits to the client executable: four 32-bit constants, eight single bytes,
 * one 0x200-byte block of generated code at CodeOffset, and five jumps that divert existing code
 * into that block. Create assembles each piece of code with the nested Code emitter, which tracks
 * its own load address so that relative jumps and calls encode correctly. Wrapper and Decoder each
 * emit a block, and Copy places it in a shared padding array. Each diverted site jumps to one
 * block, and each block ends by jumping back to the address just past the bytes that site
 * replaced.
 */
using System;
using System.Collections.Generic;

namespace Norrimex.Updater
{
    /// <summary>
    /// Enlarges the client's allocator regions to 32 MiB and redirects its allocation, resizing and decoding paths into reviewed code placed in executable padding.
    /// </summary>
    internal static class ExpandedMemoryPatch
    {
        internal const string Id = "mb-expanded-allocator";
        internal const int CodeOffset = 0x3FEE00;
        /// <summary>
        /// Load address of the padding block: CodeOffset plus the same 0x400000 base that Jump adds
        /// to file offsets, so 0x3FEE00 + 0x400000 = 0x7FEE00.
        /// </summary>
        private const uint CodeAddress = 0x7FEE00;

        internal static ExecutableTweakPatch Create()
        {
            var sites = new List<ExecutableTweakSite>();
            // Each Word site describes one 4-byte value at a file offset, with its off form as the
            // expected bytes and its on form as the replacement.
            Word(sites, 0x24505C, 0x1000000, 0x2000000);
            Word(sites, 0x245076, 0x1000000, 0x2000000);
            Word(sites, 0x2450B6, 0xFF000000, 0xFE000000);
            Word(sites, 0x2450CF, 0x1000000, 0x2000000);

            foreach (var site in new[] { 0x24591A, 0x245963, 0x245C45, 0x245F0C, 0x245F68, 0x245FAF, 0x2461E5, 0x24583A })
                sites.Add(new ExecutableTweakSite(site, new byte[] { 0x18 }, new byte[] { 0x19 }));

            // All generated blocks share this 0x200-byte array, which becomes a single site below.
            // The block offsets 0x00, 0x60, 0x70, 0xD0, 0xE0, 0x110 and 0x140 are fixed by hand.
            var padding = new byte[0x200];
            // The prologue passed here must equal the original bytes recorded at the first Jump
            // site, because the trampoline replays them and then resumes at 0x645915, which is
            // 0x245910 + 0x400000 + 5.
            Wrapper(padding, 0, 0x60, 0x645915, new byte[] { 0x55, 0x8B, 0xEC, 0x51, 0x53 }, false);        // Allocation wrapper.
            Wrapper(padding, 0x70, 0xD0, 0x645C16, new byte[] { 0x55, 0x8B, 0xEC, 0x83, 0xEC, 0x08 }, true); // Explicit realloc wrapper.
            // Decoder blocks resume just past the six bytes their Jump sites replace, for example
            // 0x245C2E + 0x400000 + 6 = 0x645C34.
            Decoder(padding, 0xE0, 0x645C34, new byte[] { 0xC1, 0xEE, 0x08 }, new byte[] { 0xF6, 0x47, 0x04, 0x20 }, new byte[] { 0x81, 0xCE, 0, 0, 0, 1 }, new byte[] { 0x83, 0xF8, 0x19 });
            Decoder(padding, 0x110, 0x645ECA, new byte[] { 0xC1, 0xEA, 0x08 }, new byte[] { 0xF6, 0x43, 0x04, 0x20 }, new byte[] { 0x81, 0xCA, 0, 0, 0, 1 }, new byte[] { 0x83, 0xFF, 0x19 });

            // The block at 0x140 is written directly instead of through Decoder. It ends by
            // jumping to 0x64584C, just past the nine bytes replaced at 0x245843.
            var shared = new Code(CodeAddress + 0x140);
            shared.Bytes(0xC1, 0xEE, 0x08, 0xF6, 0x43, 0x04, 0x20, 0x74, 0x06, 0x81, 0xCE, 0, 0, 0, 1);
            shared.Bytes(0xFF, 0x15, 0xD4, 0xF2, 0x7F, 0);
            shared.Jump(0x64584C);
            Copy(padding, 0x140, shared);
            sites.Add(new ExecutableTweakSite(CodeOffset, new byte[0x200], padding));

            // Each Jump overwrites the recorded original bytes with a relative jump to one block,
            // padded so the replacement is exactly as long as the original.
            Jump(sites, 0x245910, new byte[] { 0x55, 0x8B, 0xEC, 0x51, 0x53 }, CodeAddress);
            Jump(sites, 0x245C10, new byte[] { 0x55, 0x8B, 0xEC, 0x83, 0xEC, 0x08 }, CodeAddress + 0x70);
            Jump(sites, 0x245C2E, new byte[] { 0xC1, 0xEE, 0x08, 0x83, 0xF8, 0x18 }, CodeAddress + 0xE0);
            Jump(sites, 0x245EC4, new byte[] { 0xC1, 0xEA, 0x08, 0x83, 0xFF, 0x18 }, CodeAddress + 0x110);
            Jump(sites, 0x245843, new byte[] { 0xC1, 0xEE, 0x08, 0xFF, 0x15, 0xD4, 0xF2, 0x7F, 0 }, CodeAddress + 0x140);
            return new ExecutableTweakPatch(new HubExecutableTweakOption(ExpandedMemoryPatch.Id,
                "Expanded client allocator",
                "Required 32 MiB allocator regions with complete allocation, resizing and freeing support."), sites.ToArray());
        }

        /// <summary>
        /// Emits a wrapper that calls a trampoline. The trampoline replays prologue and then jumps
        /// to resume, so the call runs the original routine's entry. After the call, up to three
        /// forward short branches skip a middle block and all land on the shared epilogue. The
        /// realloc flag decides whether the extra branch is emitted and which operand byte the
        /// middle block uses.
        /// </summary>
        private static void Wrapper(byte[] destination, int offset, int trampoline, uint resume, byte[] prologue, bool realloc)
        {
            var wrapper = new Code((uint)(CodeAddress + offset));
            wrapper.Bytes(0x55, 0x8B, 0xEC, 0xFF, 0x75, 0x10, 0xFF, 0x75, 0x0C, 0xFF, 0x75, 0x08);
            wrapper.Call((uint)(CodeAddress + trampoline));
            wrapper.Bytes(0x85, 0xC0);
            var success = wrapper.ShortJump(0x74);
            wrapper.Bytes(0x8B, 0x50, 0x04, 0x83, 0xE2, 0x1F, 0x83, 0xFA, 0x19);
            var fourMegabyte = wrapper.ShortJump(0x77);
            int expandedRealloc = -1;
            if (!realloc)
            {
                wrapper.Bytes(0x83, 0x7D, 0x10, 0x00);
                expandedRealloc = wrapper.ShortJump(0x74);
            }
            // The third byte is the only difference between the two variants in this block: 0x10
            // when realloc is true and 0x0C otherwise.
            wrapper.Bytes(0x8B, 0x55, realloc ? (byte)0x10 : (byte)0x0C, 0xC1, 0xEA, 0x13, 0x83, 0xE2, 0x20,
                          0x83, 0x60, 0x04, 0xDF, 0x09, 0x50, 0x04);
            // Every pending branch resolves to the current end, so each one skips straight to the
            // epilogue bytes that follow. Resolve throws if any of them is more than 127 bytes
            // away.
            wrapper.Resolve(success);
            wrapper.Resolve(fourMegabyte);
            if (expandedRealloc >= 0) wrapper.Resolve(expandedRealloc);
            wrapper.Bytes(0x5D, 0xC2, 0x0C, 0x00);
            Copy(destination, offset, wrapper);

            var trampolineCode = new Code((uint)(CodeAddress + trampoline));
            trampolineCode.Bytes(prologue);
            trampolineCode.Jump(resume);
            Copy(destination, trampoline, trampolineCode);
        }

        /// <summary>
        /// Emits a block that runs shift and compare. When the first branch is taken, it skips both
        /// test and extend; when the second branch is taken, it skips extend alone. All paths join,
        /// run compare once more, and then jump to resume.
        /// </summary>
        private static void Decoder(byte[] destination, int offset, uint resume, byte[] shift, byte[] test, byte[] extend, byte[] compare)
        {
            var code = new Code((uint)(CodeAddress + offset));
            code.Bytes(shift);
            code.Bytes(compare);
            var legacy = code.ShortJump(0x77);
            code.Bytes(test);
            var fourMegabyte = code.ShortJump(0x74);
            code.Bytes(extend);
            code.Resolve(legacy);
            code.Resolve(fourMegabyte);
            code.Bytes(compare);
            code.Jump(resume);
            Copy(destination, offset, code);
        }

        /// <summary>
        /// BitConverter yields the bytes in machine order, so the off and on values become
        /// four-byte arrays of the same length.
        /// </summary>
        private static void Word(List<ExecutableTweakSite> sites, int offset, uint off, uint on)
        {
            sites.Add(new ExecutableTweakSite(offset, BitConverter.GetBytes(off), BitConverter.GetBytes(on)));
        }

        private static void Jump(List<ExecutableTweakSite> sites, int offset, byte[] original, uint target)
        {
            // The jump is encoded from the site's load address, offset + 0x400000. A five-byte
            // original needs no 0x90 filler, while the six-byte and nine-byte originals get one
            // and four filler bytes.
            var code = new Code((uint)(offset + 0x400000));
            code.Jump(target);
            while (code.Data.Count < original.Length) code.Bytes(0x90);
            sites.Add(new ExecutableTweakSite(offset, original, code.Data.ToArray()));
        }

        /// <summary>
        /// Throws if a block starts before zero, is longer than 96 bytes, or would run past the end
        /// of the array. Overlap between neighbouring blocks is not checked here.
        /// </summary>
        private static void Copy(byte[] destination, int offset, Code code)
        {
            if (offset < 0 || code.Data.Count > 96 || offset + code.Data.Count > destination.Length)
                throw new InvalidOperationException("The reviewed allocator code exceeds its reserved padding.");
            code.Data.CopyTo(destination, offset);
        }

        /// <summary>
        /// Minimal byte emitter that knows its load address, so relative operands can be computed
        /// while bytes are appended.
        /// </summary>
        private sealed class Code
        {
            private readonly uint _address;
            internal readonly List<byte> Data = new List<byte>();
            internal Code(uint address) { _address = address; }
            internal void Bytes(params byte[] bytes) { Data.AddRange(bytes); }
            internal void Jump(uint target) { Relative(0xE9, target); }
            internal void Call(uint target) { Relative(0xE8, target); }
            private void Relative(byte opcode, uint target)
            {
                Bytes(opcode);
                // The displacement is measured from the end of the 4-byte operand, and Data.Count
                // already includes the opcode. For a jump at 0x645910 this gives 0x7FEE00 -
                // (0x645910 + 1 + 4) = 0x1B94EB.
                Bytes(BitConverter.GetBytes((int)target - (int)(_address + Data.Count + 4)));
            }
            internal int ShortJump(byte opcode) { Bytes(opcode, 0); return Data.Count - 1; }
            internal void Resolve(int operand)
            {
                // Measures the distance from the byte after the placeholder to the current end. A
                // placeholder at index 20 with 35 bytes emitted gives 14. Only forward distances
                // from 0 to 127 fit, and anything else throws.
                int displacement = Data.Count - operand - 1;
                if (displacement < 0 || displacement > sbyte.MaxValue)
                    throw new InvalidOperationException("Allocator short branch exceeds its reviewed range.");
                Data[operand] = (byte)displacement;
            }
        }
    }
}
