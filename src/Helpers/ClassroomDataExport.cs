using MiniExcelLibs;

namespace BellaLio.App.Helpers;

/// <summary>Writes rows of text cells to a one-sheet .xlsx workbook (Teachers and chat exports).</summary>
public static class ClassroomDataExport
{
    /// <summary>
    /// Rows may differ in length; shorter rows are padded with empty cells so every row has the
    /// width of the longest. No header row is added: the first row given is the first row written.
    /// </summary>
    public static void WriteXlsxFile(string path, string sheetName, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var width = Math.Max(1, rows.Count == 0 ? 1 : rows.Max(r => r.Count));
        var data = rows
            .Select(r => (IDictionary<string, object>)Enumerable.Range(0, width)
                .ToDictionary(i => "C" + i, i => (object)(i < r.Count ? r[i] ?? "" : "")))
            .ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        MiniExcel.SaveAs(path, data, printHeader: false, sheetName: sheetName, overwriteFile: true);
    }
}
