/*
 * Decompresses a block-structured stream, in which each block is either stored raw or coded with
 * Huffman trees, and writes the result to another stream. CopyStream pulls decoded bytes from a
 * FlowRandom in fixed-size chunks. FlowRandom reads each block header and then decodes literals
 * and back-references. It reads input through a BitReader that delivers bits least-significant
 * first, and keeps recent output in an OutputWindow so back-references can be resolved. A Read can
 * stop mid-block or mid-copy when the caller's buffer fills; the pending state stays in fields so
 * the next call resumes there. After the block flagged as final is used up, every later Read
 * returns 0.
 */
using System;
using System.IO;

internal sealed class Inflater
{
    /// <summary>
    /// Writes each chunk as soon as it is decoded, so memory use stays at one buffer regardless of
    /// output size; stops when Read returns 0, which happens only once the final block is finished.
    /// </summary>
    public static void CopyStream(Stream source, Stream destination)
    {
        var buffer = new byte[81920];
        var inflater = new FlowRandom(source);
        while (true)
        {
            var read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }

            destination.Write(buffer, 0, read);
        }
    }
    /// <summary>
    /// A blockType of -1 means the next Read must parse a header first. copyLength and copyDistance
    /// carry a back-reference that did not fit in the previous caller buffer.
    /// </summary>
    public sealed class FlowRandom
    {
        const int FixedBlock = 1;
        const int DynamicBlock = 3;
        const int StoredBlock = 4;
        const int EndOfBlockSymbol = 256;
        const int MaxLengthSymbol = 285;

        readonly BitReader reader;
        ao codeTables;
        bool isFinalBlock;
        int storedRemaining;
        long blockStartBit;
        long lastBitPosition;
        bool finished;
        int copyLength;
        /// <summary>
        /// Set once the end-of-block symbol is decoded, and preset to true for stored blocks, so
        /// InflateBlock skips Huffman decoding and returns 0 when nothing is left.
        /// </summary>
        bool endOfBlock;
        readonly OutputWindow window = new(32769);
        int blockType = -1;
        int copyDistance = -1;
        public FlowRandom(Stream source)
        {
            reader = new(source);
        }
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
            {
                return 0;
            }
            var total = 0;
            while (total < count)
            {
                // Once the final block has been consumed, ReadBlockHeader returns false, which
                // sets finished and ends this and all later Reads.
                while (blockType < 0 && !finished)
                {
                    finished = !ReadBlockHeader();
                }
                if (finished)
                {
                    break;
                }
                var read = InflateBlock(buffer, offset + total, count - total);
                // A zero result means the current block has nothing more to give, either because
                // its stored bytes are used up or because its end symbol was seen, so the next
                // header is read.
                if (read <= 0)
                {
                    blockType = -1;
                    continue;
                }
                total += read;
            }
            return total;
        }
        bool ReadBlockHeader()
        {
            if (isFinalBlock)
            {
                return false;
            }
            blockStartBit = reader.totalBitsRead;
            // One bit flags the final block, then three bits give the type; only types 1, 3 and 4
            // are set up below.
            isFinalBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);
            if (blockType == StoredBlock)
            {
                // Stored bytes begin on a byte boundary. The reader never buffers a whole unread
                // byte, so aligning drops only the partial byte and ReadRaw can then read the
                // stream directly.
                reader.AlignToByte();
                // The 16-bit field is XORed with a fixed constant to yield the stored byte count.
                storedRemaining = reader.ReadBits(16) ^ 34396;
                codeTables = null;
                endOfBlock = true;
            }
            else if (blockType == FixedBlock)
            {
                storedRemaining = 0;
                codeTables = ai.jg;
                endOfBlock = false;
            }
            else if (blockType == DynamicBlock)
            {
                ReadDynamicTables(reader, out var literalCodes, out var distanceCodes);
                storedRemaining = 0;
                codeTables = ai.jq(literalCodes, distanceCodes);
                endOfBlock = false;
            }
            lastBitPosition = reader.totalBitsRead;
            return true;
        }
        int InflateBlock(byte[] buffer, int offset, int count)
        {
            var start = offset;
            if (blockType == StoredBlock)
            {
                if (storedRemaining > 0)
                {
                    var length = Math.Min(count, storedRemaining);
                    reader.ReadRaw(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    offset += length;
                }
            }
            else if (!endOfBlock)
            {
                // Finishes a back-reference left over from the previous call before any new symbol
                // is decoded.
                if (copyLength > 0)
                {
                    CopyFromWindow(buffer, ref offset, ref count);
                }
                if (count > 0)
                {
                    do
                    {
                        var symbol = ReadSymbol(reader, codeTables.kr);
                        endOfBlock = symbol == EndOfBlockSymbol;
                        if (endOfBlock)
                        {
                            break;
                        }
                        // Symbols below 256 are literal bytes. They go to both the caller and the
                        // window so that later distances can reach them.
                        if (symbol < EndOfBlockSymbol)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count--;
                            continue;
                        }
                        if (symbol <= MaxLengthSymbol)
                        {
                            var length = ReadLength(reader, symbol);
                            copyDistance = ReadDistance(reader, codeTables.ks);
                            // A distance must stay inside the window and must not reach before the
                            // first byte produced, counting earlier blocks. For example, after 10
                            // bytes of output, a distance of 11 is rejected.
                            if (copyDistance < 1 || copyDistance > window.capacity || copyDistance > window.totalBytesWritten)
                            {
                                throw new InvalidDataException("Invalid back-reference distance in compressed stream.");
                            }
                            if (length < 0)
                            {
                                throw new InvalidDataException("Invalid back-reference length in compressed stream.");
                            }
                            // If the copy is longer than the space left in the caller buffer,
                            // CopyFromWindow leaves the rest in copyLength and the loop ends with
                            // count at 0.
                            copyLength = length;
                            CopyFromWindow(buffer, ref offset, ref count);
                        }
                        else
                        {
                            throw new InvalidDataException("Invalid literal/length symbol in compressed stream.");
                        }
                    } while (count > 0);
                }
            }
            lastBitPosition = reader.totalBitsRead;
            return offset - start;
        }
        void CopyFromWindow(byte[] buffer, ref int offset, ref int count)
        {
            int length;
            // Copies as much of the pending length as count allows. For example, copyLength 10 and
            // count 4 copies 4 bytes and leaves 6 for the next call.
            if (copyLength <= count)
            {
                length = copyLength;
                copyLength -= length;
            }
            else
            {
                length = count;
                copyLength -= count;
            }
            count -= length;
            // At most copyDistance bytes are fetched. When the length exceeds the distance, the
            // output repeats with a period equal to the distance, so the same chunk is written
            // again and again. For example, with distance 2 over "ab" and length 5, "ab" is
            // written twice, then 1 byte, giving "ababa".
            byte[] chunk = window.ReadBack(copyDistance, Math.Min(length, copyDistance));
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                length -= chunk.Length;
                offset += chunk.Length;
                // Each repeat is also appended to the window, keeping its position in step with
                // the output for any copy resumed later.
                window.Write(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, length);
            window.Write(chunk, 0, length);
            offset += length;
        }
        /// <summary>
        /// Decodes and discards in 1024-byte pieces. Returns false if the stream ends before count
        /// bytes were skipped; a count of zero or less returns true at once.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }
        public void Drain()
        {
            var buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }
        static int ReadSymbol(BitReader bits, an node)
        {
            // Walks from node, taking kq on a 1 bit and kp on a 0 bit while kn is true, then
            // returns ko of the node reached; reaching null means the bits match no code.
            while (node != null && node.kn)
            {
                node = bits.ReadBits(1) > 0 ? node.kq : node.kp;
            }
            if (node == null)
            {
                throw new InvalidDataException("Invalid Huffman code in compressed stream.");
            }
            return node.ko;
        }
        static int ReadLength(BitReader bits, int symbol)
        {
            ai.jt(symbol, out var baseLength, out var extraBits);
            if (extraBits > 0)
            {
                // Extra bits are added to the base from ai.jt. For example, a base of 13 with 1
                // extra bit set gives 14.
                return baseLength + bits.ReadBits(extraBits);
            }
            return baseLength;
        }
        static int ReadDistance(BitReader bits, an tree)
        {
            var symbol = ReadSymbol(bits, tree);
            var baseDistance = ai.jk[symbol];
            var extraBits = ai.jl[symbol];
            if (extraBits <= 0)
            {
                return baseDistance;
            }
            return baseDistance + bits.ReadBits(extraBits);
        }
        void ReadDynamicTables(BitReader bits, out am[] literalCodes, out am[] distanceCodes)
        {
            // The header gives the literal count minus 257, the distance count minus 1 and the
            // code-length count minus 4.
            var literalCount = bits.ReadBits(5) + 257;
            var distanceCount = bits.ReadBits(5) + 1;
            var codeLengthCount = bits.ReadBits(4) + 4;
            int[] order = ai.jh;
            var codeLengthLengths = new int[19];
            for (var i = 0; i < codeLengthCount; i++)
            {
                // Code-length entries arrive in the permuted order given by ai.jh. Any entries not
                // sent keep length 0.
                codeLengthLengths[order[i]] = bits.ReadBits(3);
            }
            var codeLengthTree = ai.jr(ai.jo(codeLengthLengths));
            // Literal and distance lengths are read as one sequence, so a repeat code may run
            // across the boundary between them before the sequence is split below.
            var lengths = ReadCodeLengths(bits, codeLengthTree, literalCount + distanceCount);
            literalCodes = new am[literalCount];
            for (var i = 0; i < literalCount; i++)
            {
                literalCodes[i].km = lengths[i];
            }
            ai.jp(literalCodes);
            distanceCodes = new am[distanceCount];
            for (var i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].km = lengths[i + literalCount];
            }
            ai.jp(distanceCodes);
        }
        static int[] ReadCodeLengths(BitReader bits, an tree, int count)
        {
            var lengths = new int[count];
            for (var index = 0; index < count; index++)
            {
                var code = ReadSymbol(bits, tree);
                if (code < 16)
                {
                    lengths[index] = code;
                }
                else if (code == 16)
                {
                    var repeat = bits.ReadBits(2) + 3;
                    // Code 16 repeats the previous length 3 to 6 times, so it is invalid at index
                    // 0. Any run that would pass count is also rejected.
                    if (index == 0 || index + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat in compressed stream.");
                    }
                    for (var i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }
                    // Subtracting one offsets the loop's own increment. For example, at index 5
                    // with repeat 4, entries 5 to 8 are filled and the next code goes to 9.
                    index += repeat - 1;
                }
                else if (code == 17)
                {
                    // Codes 17 (3 to 10 zeros) and 18 (11 to 138 zeros) only advance the index,
                    // relying on the array being zero-initialized.
                    var zeros = bits.ReadBits(3) + 3;
                    if (index + zeros > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat in compressed stream.");
                    }
                    index += zeros - 1;
                }
                else if (code == 18)
                {
                    var zeros = bits.ReadBits(7) + 11;
                    if (index + zeros > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat in compressed stream.");
                    }
                    index += zeros - 1;
                }
            }
            return lengths;
        }
        internal static int ComputeCodeOffset(int code)
        {
            switch (code)
            {
                case 2641: return -16;
                case 2643: return -4;
                case 2644: return -5;
                case 2645: return -3;
                case 2646: return -15;
                case 2647: return -6;
                case 2649: return -8;
                case 2650: return -10;
                case 2651: return -9;
                case 2653: return -14;
                default: return -1;
            }
        }
    }
    /// <summary>
    /// After every call, fewer than 8 buffered bits remain unread. Each refill adds only enough
    /// bytes to cover the request, which AlignToByte and ReadRaw depend on.
    /// </summary>
    sealed class BitReader
    {
        uint bitBuffer;
        int bitPosition;
        int bitCount;
        readonly Stream stream;
        internal long totalBitsRead;
        internal BitReader(Stream source)
        {
            stream = source;
        }
        internal int ReadBits(int count)
        {
            totalBitsRead += count;

            for (int missing = count - (bitCount - bitPosition); missing > 0; missing -= 8)
            {
                // At end of stream ReadByte returns -1, and the checked cast to uint throws
                // OverflowException.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
            }

            // Bits are taken from the low end. For example, with 5 bits left at position 3, a
            // 16-bit read loads two bytes (bitCount 24), returns bits 3 to 18 and moves to
            // position 19. The trim below then shifts by 19, leaving 5 bits at position 0.
            int value = (int)bitBuffer >>> bitPosition & (1 << count) - 1;

            bitPosition += count;

            if (bitCount == bitPosition)
            {
                bitCount = bitPosition = 0;
                bitBuffer = 0;
                return value;
            }

            // Discards consumed bits so the 32-bit buffer never needs more than the pending bits
            // plus the new bytes.
            if (bitPosition >= 8)
            {
                bitBuffer >>= bitPosition;
                bitCount -= bitPosition;
                bitPosition = 0;
            }

            return value;
        }
        internal void AlignToByte()
        {
            if (bitCount != bitPosition)
            {
                // The dropped bits are counted as read, so totalBitsRead keeps tracking the stream
                // position.
                totalBitsRead += bitCount - bitPosition;
            }

            bitCount = bitPosition = 0;
            bitBuffer = 0;
        }
        internal void ReadRaw(byte[] buffer, int offset, int count)
        {
            var read = stream.Read(buffer, offset, count);
            // Adds only the bytes actually returned, converted to bits.
            totalBitsRead += read << 3;
        }
    }
    /// <summary>
    /// Circular buffer of recent output. position is the next write index and also the oldest byte
    /// once the buffer has wrapped.
    /// </summary>
    sealed class OutputWindow(int size)
    {
        readonly byte[] buffer = new byte[size];
        int position;
        internal int capacity = size;
        internal long totalBytesWritten;
        internal void WriteByte(byte value)
        {
            buffer[position++] = value;
            if (position >= capacity)
            {
                position = 0;
            }
            totalBytesWritten++;
        }
        internal void Write(byte[] data, int offset, int count)
        {
            totalBytesWritten += count;
            // A write at least as long as the buffer keeps only its last capacity bytes, stored
            // oldest-first from index 0, so position returns to 0.
            if (count >= capacity)
            {
                Array.Copy(data, offset + count - capacity, buffer, 0, capacity);
                position = 0;
                return;
            }
            if (position + count > capacity)
            {
                // Splits a write that passes the end. For example, with capacity 10, position 8
                // and 5 bytes, 2 bytes go to 8 and 9 and 3 go to 0 to 2, leaving position 3.
                var firstPart = capacity - position;
                var secondPart = position + count - capacity;
                Array.Copy(data, offset, buffer, position, firstPart);
                Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                position = secondPart;
                return;
            }
            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position != capacity)
            {
                return;
            }
            position = 0;
        }
        /// <summary>
        /// Expects length no greater than distance and distance within capacity, both checked or
        /// clamped by the callers.
        /// </summary>
        internal byte[] ReadBack(int distance, int length)
        {
            var result = new byte[length];
            if (position >= distance)
            {
                Array.Copy(buffer, position - distance, result, 0, length);
                return result;
            }
            // tail counts how far the start lies before index 0, measured from the end. For
            // example, with capacity 10, position 2, distance 5 and length 4, tail is 3: indices 7
            // to 9 are read, then index 0.
            var tail = distance - position;
            if (tail >= length)
            {
                Array.Copy(buffer, capacity - tail, result, 0, length);
            }
            else
            {
                Array.Copy(buffer, capacity - tail, result, 0, tail);
                Array.Copy(buffer, 0, result, tail, length - tail);
            }
            return result;
        }
    }
}
