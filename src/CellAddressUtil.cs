/*
 * Converts spreadsheet cell addresses such as "$B$12" into row and column numbers, and column
 * numbers back into letters. Every parse first strips bracketed segments and dollar signs, then
 * reads the leading letters as the column and the digits right after them as the row. The 0-based
 * getters return -1 when a part is missing, and the 1-based wrappers add one but keep -1. Column
 * letters use base 26 with A as 1 and Z as 26 and no zero digit.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace KensakuKun;

/// <summary>
/// セル座標(A1形式など)と数値の相互変換を行うユーティリティクラス。
/// </summary>
public static class CellAddressUtil
{
    /// <summary>
    /// The lazy match removes each bracket pair separately, so "[a]B1[c]" becomes "B1".
    /// </summary>
    private static readonly Regex _tagRegex = new(@"\[.*?\]", RegexOptions.Compiled);

    /// <summary>
    /// セルアドレスからドル記号やタグを除去します。
    /// </summary>
    public static string CleanAddress(string address)
    {
        if (string.IsNullOrEmpty(address))
            return "";

        return _tagRegex.Replace(address, "").Replace("$", "");
    }

    /// <summary>
    /// アルファベットのカラム名を、A=0, B=1... となるような内部インデックスに変換します。
    /// </summary>
    public static int GetColumnIndexFromLetter(string columnLetter)
    {
        int result = 0;
        var upper = columnLetter.ToUpperInvariant();
        foreach (char c in upper)
        {
            if (c < 'A' || c > 'Z')
                break;
            result = result * 26 + (c - 'A' + 1);
        }
        // Input with no leading letter also yields 0, the same as "A".
        return result > 0 ? result - 1 : 0;
    }

    /// <summary>
    /// 1ベースのカラムインデックス（1=A, 2=B...）から、Excelのアルファベットカラム名（A, B, ... AA...）を取得します。
    /// </summary>
    public static string GetColumnLetterFrom1Based(int columnNumber)
    {
        int dividend = columnNumber;
        string columnName = string.Empty;

        while (dividend > 0)
        {
            // Subtracting 1 first lets 26 map to 'Z'; for 28, modulo 1 gives 'B', then dividend
            // (28-2)/26 is 1, which gives 'A', producing "AB".
            int modulo = (dividend - 1) % 26;
            char c = System.Convert.ToChar(65 + modulo); // 65 is ASCII for 'A'
            columnName = c + columnName;
            dividend = (dividend - (modulo + 1)) / 26;
        }

        return columnName;
    }

    /// <summary>
    /// 指定アドレスから行・列を1ベース(1=A1)で取得
    /// </summary>
    public static void Parse1Based(string address, out int row, out int col)
    {
        Parse0Based(address, out int r, out int c);
        // A negative part stays -1 so that a failure never becomes 0.
        row = r < 0 ? -1 : r + 1;
        col = c < 0 ? -1 : c + 1;
    }

    public static int GetColumn1Based(string address)
    {
        int col = GetColumn0Based(address);
        return col < 0 ? -1 : col + 1;
    }

    public static int GetRow1Based(string address)
    {
        int row = GetRow0Based(address);
        return row < 0 ? -1 : row + 1;
    }

    /// <summary>
    /// 指定アドレスから行・列を0ベースで取得
    /// </summary>
    public static void Parse0Based(string address, out int row, out int col)
    {
        row = GetRow0Based(address);
        col = GetColumn0Based(address);
    }

    public static int GetColumn0Based(string address)
    {
        var clean = CleanAddress(address);
        if (string.IsNullOrEmpty(clean))
            return -1;

        // カラム部分（数字が出現する直前までのアルファベット）を取り出す
        string colPart = new string(
            clean.TakeWhile(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')).ToArray()
        );

        if (string.IsNullOrEmpty(colPart))
            return -1;

        return GetColumnIndexFromLetter(colPart);
    }

    public static int GetRow0Based(string address)
    {
        var clean = CleanAddress(address);
        if (string.IsNullOrEmpty(clean))
            return -1;

        // 数字部分を行とする
        string rowPart = new string(
            clean.SkipWhile(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                 .TakeWhile(char.IsDigit)
                 .ToArray()
        );

        // Having no digits, or too many to fit an int, fails the parse; "A0" also returns -1.
        if (int.TryParse(rowPart, out int row1Based))
        {
            return row1Based - 1;
        }

        return -1;
    }
}
