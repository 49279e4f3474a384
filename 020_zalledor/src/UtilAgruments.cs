/*
 * Holds a flat set of option flags and values with no logic of its own. Each bool starts false and
 * each nullable property starts null until set. Paired members such as IsSqlCommand and
 * SqlCommand, or Error and ErrorMessage, are independent, so nothing here keeps them consistent.
 */
using ValdeRo.Config;

namespace zalledor;

internal class UtilAgruments
{
    public bool IsResetPassword { get; set; }
    public string? NewAdminPassword { get; set; }
    public bool IsConfigureDatabase { get; set; }
    public string? User { get; set; }
    public string? DbPassword { get; set; }
    public string? DbServer { get; set; }
    public int? DbServerPort { get; set; }
    public string? DbName { get; set; }
    public bool IsExportSql { get; set; }
    public string? ExportPath { get; set; }
    public DbDialect? DbDialect { get; set; }
    public bool Help { get; set; }
    public bool Error { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Verbose { get; set; }
    public bool IsSetPermissions { get; set; }
    public bool IsSqlCommand { get; set; }
    public string? SqlCommand { get; set; }
    public bool IsHttpSysResolver { get; set; }
    public bool IsReverseHttpSysResolver { get; set; }
    public bool RethrowException { get; set; }
}
