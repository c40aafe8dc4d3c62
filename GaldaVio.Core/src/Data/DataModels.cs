/*
 * Bit flags choosing which CSV files to export; Marks and Operations combine, and None selects
 * neither.
 */
namespace GaldaVio.Core.Data;

[System.Flags]
public enum CsvExportFiles
{
    None = 0,
    Marks = 1 << 0,
    Operations = 1 << 1,
}
