namespace TormeTec.Core;

// A worksheet of an XLSX workbook: its name and its cell grid.
public sealed record Sheet(string Name, List<List<string>> Rows);
