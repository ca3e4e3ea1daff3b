namespace VitrosConsole.Tests
{
    /// <summary>
    /// Writes lines of the analyzer's result report at the columns that VitrosParser reads.
    /// </summary>
    internal static class Report
    {
        // 4 line type, 17-22 time, 23-28 date, 29-43 barcode, 44 fluid, 45 quadrant, 46-47 cup,
        // 48-62 tray, 63 stat, 64 control, 65 mode, 66-72 dilution.
        public static string SampleLine(string barcode, char fluid = '1', string tray = "TRAY A", char mode = '0') =>
            $"0000a{"",12}143005261213{barcode,-15}{fluid}207{tray,-15}10{mode}1.0    ";

        // 4 line type, 5-8 test, 9-16 value, 17-23 unit, 25 error flag, 26 warning flag.
        public static string ResultLine(string test, string value, char error = ' ', char warning = ' ') =>
            $"0000f{test,-4}{value,8}{"mmol/L",-7} {error}{warning}";
    }
}
