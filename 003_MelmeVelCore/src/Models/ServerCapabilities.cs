using System;
using System.Linq;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models;

/// <summary>
/// Capability flags derived from a connection's parsed server version string.
/// </summary>
public sealed class ServerCapabilities
{
    /// <summary>
    /// ServerType separates MySQL from MariaDB, since their version thresholds differ.
    /// </summary>
    public ServerType ServerType { get; set; }
    /// <summary>
    /// ParsedVersion is 0.0.0 until a version string has been parsed, which is below every
    /// threshold.
    /// </summary>
    public Version ParsedVersion { get; set; } = new(0, 0, 0);

    /// <summary>MariaDB 10.2+ / MySQL 8.0.16+.</summary>
    public bool SupportsCheckConstraints { get; set; }

    /// <summary>MariaDB 10.2+ / MySQL 8.0+.</summary>
    public bool SupportsWindowFunctions { get; set; }

    /// <summary>MariaDB 10.2+ / MySQL 8.0+.</summary>
    public bool SupportsCommonTableExpressions { get; set; }

    /// <summary>MySQL 5.7.8+; JSON in MariaDB is an alias for LONGTEXT.</summary>
    public bool SupportsJsonDataType { get; set; }

    /// <summary>Virtual &amp; stored generated columns.</summary>
    public bool SupportsGeneratedColumns { get; set; }

    /// <summary>Invisible columns.</summary>
    public bool SupportsInvisibleColumns { get; set; }

    /// <summary>MySQL 8.0+ native roles.</summary>
    public bool SupportsRoles { get; set; }

    /// <summary>caching_sha2_password authentication plugin.</summary>
    public bool SupportsCachingSha2Password { get; set; }

    /// <summary>MySQL 8.0 instant ALTER TABLE ADD COLUMN.</summary>
    public bool SupportsInstantAddColumn { get; set; }

    /// <summary>MySQL 8.0+ descending index key parts.</summary>
    public bool SupportsDescendingIndexes { get; set; }

    /// <summary>MySQL 8.0+ information_schema.COLUMN_STATISTICS.</summary>
    public bool SupportsHistogramStatistics { get; set; }

    /// <summary>MySQL 8.0+ atomic DDL with data dictionary.</summary>
    public bool SupportsAtomicDdl { get; set; }

    /// <summary>MariaDB 10.3+ system-versioned (temporal) tables.</summary>
    public bool SupportsSystemVersionedTables { get; set; }

    /// <summary>MariaDB 10.3+ native sequences.</summary>
    public bool SupportsSequences { get; set; }

    /// <summary>GTID replication.</summary>
    public bool SupportsGtid { get; set; }

    /// <summary>MySQL 8.0+ RESOURCE GROUP statements.</summary>
    public bool SupportsResourceGroups { get; set; }

    /// <summary>Spatial indexes on InnoDB tables.</summary>
    public bool SupportsSpatialIndexes { get; set; }

    /// <summary>FULLTEXT indexes on InnoDB.</summary>
    public bool SupportsFullTextIndexesOnInnoDb { get; set; }

    /// <summary>
    /// No version rule is given here for the next two flags.
    /// </summary>
    public bool SupportsExplainAnalyze { get; set; }
    public bool SupportsMultiValuedIndexes { get; set; }

    /// <summary>MySQL 8.0.13+ DEFAULT (expr) column definitions.</summary>
    public bool SupportsDefaultExpressions { get; set; }

    /// <summary>
    /// MaxIdentifierLength defaults to 64 characters, the MySQL limit for most identifiers.
    /// </summary>
    public int MaxIdentifierLength { get; set; } = 64;
}
