/*
 * A value type describing one parsed cell: position, text, comment, colours, merge and print-area
 * flags. Equality and hashing use only the address, row and column.
 */
using System;

using System.Collections.Concurrent;







namespace KensakuKun

{
    public struct MemoryCell

    {

        public string Address { get; set; }

        public int Row { get; set; }

        public int Col { get; set; }

        public string? Content { get; set; }

        public string? Comment { get; set; }

        public string? ForegroundColor { get; set; }

        public string? BackgroundColor { get; set; }

        public bool IsMerged { get; set; }

        public string? MergedRangeAddress { get; set; }

        public bool IsOutOfPrintArea { get; set; }

        /// <summary>
        /// Only the position is set; Content, colours and flags keep their default null or false.
        /// </summary>
        public MemoryCell(string address, int row, int col)

        {

            Address = address;

            Row = row;

            Col = col;

        }

        public readonly override bool Equals(object? obj)

        {

            // Cells at the same address, row and column are equal even when content or colours
            // differ, matching the hash code below.
            return obj is MemoryCell mc

                && Address == mc.Address

                && Row == mc.Row

                && Col == mc.Col;

        }

        public readonly override int GetHashCode()

        {

            return HashCode.Combine(Address, Row, Col);

        }

    }

}
