/*
 * Collects one sheet's cells and builds a searchable text from each distinct non-empty value, each
 * followed by a space. Cells are kept only up to a fixed limit; past it the list is emptied and
 * IsTooLarge is set. The text keeps growing until CleanupAfterParse drops the duplicate check.
 */
using System.Collections.Concurrent;


using System.Collections.Generic;


using System.Linq;

using System.Text;



namespace KensakuKun

{
    public class MemorySheet

    {

        public int SheetIndex { get; set; }

        public string Name { get; set; }

        public string? TabColor { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsHidden { get; set; }

        public StringBuilder FullText { get; set; }

        public List<MemoryCell> Cells { get; set; }

        private HashSet<string>? _uniqueTextCache;

        public MemorySheet(int index, string name)

        {

            SheetIndex = index;

            Name = name;

            FullText = new StringBuilder();

            Cells = new List<MemoryCell>();

            _uniqueTextCache = new HashSet<string>();

        }

        private const int MaxCellsToKeep = 5000;

        public bool IsTooLarge { get; private set; }

        public void AddCell(MemoryCell cell)

        {

            // A cell with no address is left out of both the text and the list.
            if (string.IsNullOrEmpty(cell.Address)) return;

            if (!string.IsNullOrEmpty(cell.Content) && _uniqueTextCache != null)

            {

                // Example: values "A", "B", "A" give the text "A B ". Once the cache is null, no
                // later content reaches the text.
                if (_uniqueTextCache.Add(cell.Content))

                {

                    FullText.Append(cell.Content).Append(' ');

                }

            }

            if (!IsTooLarge)

            {

                // When a cell arrives with 5000 already held, the list is cleared and trimmed.
                // That cell and every later one are then not kept.
                if (Cells.Count >= MaxCellsToKeep)

                {

                    IsTooLarge = true;

                    Cells.Clear();

                    Cells.TrimExcess();

                }

                else

                {

                    Cells.Add(cell);

                }

            }

        }

        public void CleanupAfterParse()

        {

            _uniqueTextCache = null;

        }

    }

}
