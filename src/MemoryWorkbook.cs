/*
 * A parsed workbook: its path, file name, timestamp, sheets and the combined text of all sheets.
 * AddSheet appends the sheet's text and frees its duplicate check, so a sheet should be complete
 * before it is added.
 */
using System.Collections.Concurrent;


using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Text;



namespace KensakuKun

{
    public class MemoryWorkbook

    {

        public string FullPath { get; set; }

        public string Name { get; set; }

        public long LastUpdate { get; set; }

        public MemoryWorkbook(string path, long lastUpdate)

        {

            this.FullPath = path;

            // Only the last path segment is kept, so "C:\a\b.xlsx" gives "b.xlsx".
            this.Name = System.IO.Path.GetFileName(path);

            this.LastUpdate = lastUpdate;

            this.Sheets = new List<MemorySheet>();

            this.ReplacePath = "";

            this.UpdateDate = "";

            this.Updater = "";

            this.FullText = new StringBuilder();

        }

        public List<MemorySheet> Sheets { get; set; }

        public string ReplacePath { get; set; }

        public string UpdateDate { get; set; }

        public string Updater { get; set; }

        public StringBuilder FullText { get; set; }

        public void AddSheet(MemorySheet sheet)

        {

            Sheets.Add(sheet);

            // Copies the sheet's text as it stands now, followed by a space; text added to the
            // sheet later does not appear here.
            FullText.Append(sheet.FullText).Append(' ');

            // 解析完了後は重複チェック用キャッシュを解放してメモリを節約する

            sheet.CleanupAfterParse();

        }

    }

}
