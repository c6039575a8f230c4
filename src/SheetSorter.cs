/*
 * Works out one shared sheet order across several workbooks and returns it as a case-insensitive
 * map from sheet name to position. Search results are grouped per file. Each file's sheet list, or
 * its hits when that list is null, gives every sheet a relative position from 0 to 1, and sheets
 * are first sorted by their average position. An insertion pass then places each sheet in that
 * order, using a majority vote of the files that hold both it and a sheet already placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KensakuKun
{
    /// <summary>
    /// 複数のExcelファイル間でのシート順序の統一および
    /// 関連性に基づいたシート順のソートを行うユーティリティです。
    /// </summary>
    public static class SheetSorter
    {
        /// <summary>
        /// 各ファイルのシート順序から相対位置の平均値による並び順を決定し、
        /// シフト検出を行ってインデックスを返す
        /// </summary>
        public static Dictionary<string, int> GetSheetOrderIndex(IEnumerable<SearchResultItem> baseData)
        {
            // One name-to-index map per file; the insertion pass reads these maps to count votes.
            System.Collections.Generic.List<Dictionary<string, int>> fileSheetOrders = new System.Collections.Generic.List<Dictionary<string, int>>();
            // Each sheet's relative positions are summed here and its file count is kept in the
            // next map, both ignoring case, so their ratio is the mean position used by the first
            // sort.
            System.Collections.Generic.Dictionary<string, double> sheetRelativeSum = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            System.Collections.Generic.Dictionary<string, int> sheetCounts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            // 1. ファイルごとのシート順序を取得し、相対的な位置を集計
            System.Collections.Generic.IEnumerable<IGrouping<string, SearchResultItem>> fileGroups = baseData.GroupBy(x => x.FullPath);
            foreach (IGrouping<string, SearchResultItem> fileGroup in fileGroups)
            {
                // A null structure switches this file to the hit-order path below.
                System.Collections.Generic.List<string>? structure = ExcelParser.GetSheetStructure(fileGroup.Key);
                System.Collections.Generic.Dictionary<string, int> orderMap = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

                if (structure != null)
                {
                    int count = structure.Count;
                    for (int i = 0; i < count; i++)
                    {
                        string sheet = structure[i];
                        orderMap[sheet] = i;
                        if (!sheetCounts.TryGetValue(sheet, out int c)) c = 0;
                        sheetCounts[sheet] = c + 1;
                        if (!sheetRelativeSum.TryGetValue(sheet, out double s)) s = 0.0;
                        // Scaling the index into 0..1 lets files with different sheet counts weigh
                        // the same. With 3 sheets the positions are 0, 0.5 and 1, and a file with
                        // a single sheet adds 0.
                        sheetRelativeSum[sheet] = s + (count > 1 ? (double)i / (count - 1) : 0.0);
                    }
                }
                else
                {
                    // フォールバック: ヒットした順序を使用
                    System.Collections.Generic.List<string> fallbackSheets = fileGroup.Select(x => x.SheetName).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
                    // Distinct keeps the first hit of each sheet, so the order follows the order
                    // of this file's items in baseData.
                    int count = fallbackSheets.Count;
                    for (int i = 0; i < count; i++)
                    {
                        string sheet = fallbackSheets[i];
                        orderMap[sheet] = i;
                        if (!sheetCounts.TryGetValue(sheet, out int c)) c = 0;
                        sheetCounts[sheet] = c + 1;
                        if (!sheetRelativeSum.TryGetValue(sheet, out double s)) s = 0.0;
                        sheetRelativeSum[sheet] = s + (count > 1 ? (double)i / (count - 1) : 0.0);
                    }
                }
                fileSheetOrders.Add(orderMap);
            }

            // 2. 平均相対位置と出現頻度で初期ソート
            System.Collections.Generic.List<string> sortedSheets = sheetCounts.Keys
                .OrderBy(sheet => sheetRelativeSum[sheet] / sheetCounts[sheet])
                .ThenByDescending(sheet => sheetCounts[sheet])
                .ThenBy(sheet => sheet)
                .ToList();

            // 3. シフト検出
            System.Collections.Generic.List<string> finalOrder = new System.Collections.Generic.List<string>();
            // Empty input leaves finalOrder empty, and the returned map is then empty too.
            if (sortedSheets.Count > 0)
            {
                finalOrder.Add(sortedSheets[0]);

                for (int i = 1; i < sortedSheets.Count; i++)
                {
                    string current = sortedSheets[i];
                    // The sheet is appended at the end unless some placed sheet is outvoted.
                    int bestPos = finalOrder.Count;

                    // 最適な挿入位置を下から探索（後ろから順にチェック）
                    for (int pos = finalOrder.Count - 1; pos >= 0; pos--)
                    {
                        string target = finalOrder[pos];
                        int forwardVotes = 0;     // currentがtargetより前にあるべきと支持するファイル数
                        int backwardVotes = 0;    // currentがtargetより後ろにあるべきと支持するファイル数

                        foreach (Dictionary<string, int> orderMap in fileSheetOrders)
                        {
                            // Only files that hold both sheets vote; a file missing either one
                            // abstains.
                            if (orderMap.TryGetValue(current, out int currIdx) && orderMap.TryGetValue(target, out int targetIdx))
                            {
                                if (currIdx < targetIdx) forwardVotes++;
                                else if (targetIdx < currIdx) backwardVotes++;
                            }
                        }

                        // Example: with finalOrder [A, B], if most files put C before B then
                        // bestPos becomes 1. If most files put C after A, the scan stops there and
                        // C is inserted at 1, giving [A, C, B]. A tie keeps scanning upward, so C
                        // can still pass a tied sheet when an earlier sheet is outvoted.
                        if (forwardVotes > backwardVotes)
                        {
                            // 現在位置より前にあるべき根拠が多ければ、ターゲットの位置にキープして探索を継続
                            bestPos = pos;
                            continue;
                        }
                        else if (backwardVotes > forwardVotes)
                        {
                            // 現在位置より後ろにあるべき根拠が優勢であれば、そこで挿入位置を確定して探索終了
                            break;
                        }
                        // 賛成・反対が同数の場合は、これまでのbestPosを維持して上に進む
                    }

                    finalOrder.Insert(bestPos, current);
                }
            }
            // Positions are 0-based and keyed ignoring case, like the maps built above.
            System.Collections.Generic.Dictionary<string, int> resultIndex = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < finalOrder.Count; i++)
            {
                resultIndex[finalOrder[i]] = i;
            }

            return resultIndex;
        }
    }
}
