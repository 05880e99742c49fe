using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeVel.Core.Constants;

/// <summary>
/// Catalog of MySQL/MariaDB data types surfaced by the Table Designer.
/// </summary>
public static class MySqlDataTypes
{
    /// <summary>
    /// Names are uppercase; the lookup sets below ignore case.
    /// </summary>
    public static readonly IReadOnlyList<string> Numeric = new[]
    {
        "TINYINT", "SMALLINT", "MEDIUMINT", "INT", "INTEGER", "BIGINT",
        "DECIMAL", "NUMERIC", "FLOAT", "DOUBLE", "BIT", "BOOLEAN", "SERIAL"
    };

    public static readonly IReadOnlyList<string> Text = new[]
    {
        "CHAR", "VARCHAR", "TINYTEXT", "TEXT", "MEDIUMTEXT", "LONGTEXT",
        "ENUM", "SET"
    };

    public static readonly IReadOnlyList<string> Binary = new[]
    {
        "BINARY", "VARBINARY", "TINYBLOB", "BLOB", "MEDIUMBLOB", "LONGBLOB"
    };

    /// <summary>
    /// DateTime shadows System.DateTime inside this class.
    /// </summary>
    public static readonly IReadOnlyList<string> DateTime = new[]
    {
        "DATE", "TIME", "DATETIME", "TIMESTAMP", "YEAR"
    };

    public static readonly IReadOnlyList<string> Spatial = new[]
    {
        "GEOMETRY", "POINT", "LINESTRING", "POLYGON", "MULTIPOINT",
        "MULTILINESTRING", "MULTIPOLYGON", "GEOMETRYCOLLECTION"
    };

    public static readonly IReadOnlyList<string> Json = new[] { "JSON" };

    /// <summary>All type names, grouped by family order above.</summary>
    public static readonly IReadOnlyList<string> All =
        Numeric.Concat(Text).Concat(Binary).Concat(DateTime).Concat(Spatial).Concat(Json).ToArray();

    /// <summary>Types that accept a length/precision argument (e.g. VARCHAR(255)).</summary>
    public static readonly IReadOnlySet<string> SupportsLength = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "CHAR", "VARCHAR", "BINARY", "VARBINARY", "TINYINT", "SMALLINT",
        "MEDIUMINT", "INT", "INTEGER", "BIGINT", "BIT"
    };

    /// <summary>Decimal types that accept precision+scale (e.g. DECIMAL(10,2)).</summary>
    public static readonly IReadOnlySet<string> SupportsPrecisionScale = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DECIMAL", "NUMERIC", "FLOAT", "DOUBLE"
    };

    /// <summary>Types that accept a comma-separated value list (e.g. ENUM('A','B')).</summary>
    public static readonly IReadOnlySet<string> SupportsValueList = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ENUM", "SET"
    };
}
