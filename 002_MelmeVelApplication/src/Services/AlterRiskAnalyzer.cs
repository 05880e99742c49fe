/*
 * Compares a table's original design with the proposed one and turns every risky difference into a
 * finding with a severity level, then folds those findings into one overall verdict. Analyze runs
 * five independent checks in a fixed order, each appending to one shared list. Findings therefore
 * appear as removed columns, changed columns, removed indexes, removed foreign keys, then engine
 * change. The highest level among the findings becomes the overall risk, and two flags for the
 * caller are derived from the findings: whether to ask for confirmation and whether a rebuild is
 * implied.
 */
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.Application.Services;

/// <summary>
/// Inspects a proposed <see cref="TableDesignModel"/> (what the Table Designer intends to save) against the original
/// schema snapshot and reports every way the pending ALTER could lose data, break dependent objects, or fail at
/// execution time. Intended to run on every table designer save attempt before any SQL is shown to the user.
/// </summary>
public sealed class AlterRiskAnalyzer
{
    public AlterRiskAnalysis Analyze(TableDesignModel? original, TableDesignModel proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        var findings = new List<AlterRiskFinding>();

        // With nothing to compare against there can be no loss, so a new table or a missing
        // original short-circuits to an empty, no-risk analysis.
        if (original is null || proposed.IsNewTable)
        {
            return new AlterRiskAnalysis
            {
                OverallRisk = AlterRiskLevel.None,
                Findings = findings,
                RequiresConfirmation = false,
                RequiresTableRebuild = false
            };
        }

        AnalyzeRemovedColumns(proposed, findings);
        AnalyzeModifiedColumns(original, proposed, findings);
        AnalyzeRemovedIndexes(proposed, findings);
        AnalyzeRemovedForeignKeys(proposed, findings);
        AnalyzeEngineChange(original, proposed, findings);

        // Max compares the enum values, so the result is the most severe finding; for example, one
        // Low index drop plus one Critical column drop gives Critical.
        var overall = findings.Count == 0 ? AlterRiskLevel.None : findings.Max(f => f.Level);

        // Confirmation starts at Medium, so index drops alone (Low) need none, while a dropped
        // foreign key does. The rebuild flag is set by any High or Critical finding, such as a
        // narrowed column, an engine change or a dropped column.
        return new AlterRiskAnalysis
        {
            OverallRisk = overall,
            Findings = findings,
            RequiresConfirmation = overall >= AlterRiskLevel.Medium,
            RequiresTableRebuild = findings.Any(f => f.Level >= AlterRiskLevel.High)
        };
    }

    private static void AnalyzeRemovedColumns(TableDesignModel proposed, List<AlterRiskFinding> findings)
    {
        // Every name in RemovedColumnNames is rated Critical, since dropping the column discards
        // its data.
        foreach (var removedColumn in proposed.RemovedColumnNames)
        {
            findings.Add(new AlterRiskFinding
            {
                Level = AlterRiskLevel.Critical,
                ObjectName = removedColumn,
                Description = $"Column '{removedColumn}' will be dropped and its data permanently lost.",
                Recommendation = "Back up the table before applying this change."
            });
        }
    }

    private static void AnalyzeModifiedColumns(TableDesignModel original, TableDesignModel proposed, List<AlterRiskFinding> findings)
    {
        // Original columns are looked up by name, ignoring case. Two original names that differ
        // only in case make ToDictionary throw an ArgumentException.
        var originalColumns = original.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var column in proposed.Columns)
        {
            // Renamed columns are matched through OriginalName. A column with no match in the
            // original, such as a newly added one, is skipped and yields no finding.
            var originalName = column.OriginalName ?? column.Name;
            if (!originalColumns.TryGetValue(originalName, out var originalColumn))
            {
                continue;
            }

            // NULL-able -> NOT NULL can fail outright if the data already contains NULLs.
            if (originalColumn.IsNullable && !column.IsNullable)
            {
                findings.Add(new AlterRiskFinding
                {
                    Level = AlterRiskLevel.Medium,
                    ObjectName = column.Name,
                    Description = $"Column '{column.Name}' changes from NULL-able to NOT NULL; existing NULL values will cause the ALTER to fail or be coerced.",
                    Recommendation = "Ensure no existing rows contain NULL in this column, or provide a DEFAULT value."
                });
            }

            // Length/type narrowing risks truncation of existing data.
            if (IsNarrowingTypeChange(originalColumn.DataType, column.DataType, originalColumn.Length, column.Length))
            {
                findings.Add(new AlterRiskFinding
                {
                    Level = AlterRiskLevel.High,
                    ObjectName = column.Name,
                    Description = $"Column '{column.Name}' type/length is being reduced (from {originalColumn.DataType} to {column.DataType}); data truncation is possible.",
                    Recommendation = "Verify existing values fit within the new type/length before applying."
                });
            }

            // This Low finding fires whenever the type name differs, while the narrowing check
            // above only fires for same-type changes. So INT to BIGINT gives only this Low
            // finding, and VARCHAR(255) to VARCHAR(100) gives only the High one.
            if (!string.Equals(originalColumn.DataType, column.DataType, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new AlterRiskFinding
                {
                    Level = AlterRiskLevel.Low,
                    ObjectName = column.Name,
                    Description = $"Column '{column.Name}' data type changes from {originalColumn.DataType} to {column.DataType}."
                });
            }
        }
    }

    /// <summary>
    /// Only same-type shrinks count: the types must match ignoring case, both lengths must be
    /// known, and the new length must be smaller. VARCHAR 255 to 100 returns true; a null length on
    /// either side, or any change of type, returns false.
    /// </summary>
    private static bool IsNarrowingTypeChange(string originalType, string newType, int? originalLength, int? newLength)
    {
        if (!string.Equals(originalType, newType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return originalLength.HasValue && newLength.HasValue && newLength.Value < originalLength.Value;
    }

    private static void AnalyzeRemovedIndexes(TableDesignModel proposed, List<AlterRiskFinding> findings)
    {
        // Index drops are rated Low, since they affect speed rather than stored data.
        foreach (var removedIndex in proposed.RemovedIndexNames)
        {
            findings.Add(new AlterRiskFinding
            {
                Level = AlterRiskLevel.Low,
                ObjectName = removedIndex,
                Description = $"Index '{removedIndex}' will be dropped, which may degrade query performance on affected columns."
            });
        }
    }

    private static void AnalyzeRemovedForeignKeys(TableDesignModel proposed, List<AlterRiskFinding> findings)
    {
        // Dropped foreign keys are rated Medium, which on its own is enough to require
        // confirmation.
        foreach (var removedForeignKey in proposed.RemovedForeignKeyNames)
        {
            findings.Add(new AlterRiskFinding
            {
                Level = AlterRiskLevel.Medium,
                ObjectName = removedForeignKey,
                Description = $"Foreign key '{removedForeignKey}' will be dropped, removing referential integrity enforcement."
            });
        }
    }

    private static void AnalyzeEngineChange(TableDesignModel original, TableDesignModel proposed, List<AlterRiskFinding> findings)
    {
        // Engine names are compared ignoring case, so InnoDB and innodb count as no change, and
        // two null engines also count as equal. This finding sets no ObjectName because it applies
        // to the whole table.
        if (!string.Equals(original.Engine, proposed.Engine, StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new AlterRiskFinding
            {
                Level = AlterRiskLevel.High,
                Description = $"Storage engine changes from {original.Engine} to {proposed.Engine}; this requires a full table rebuild and may change feature support (e.g. foreign keys, transactions).",
                Recommendation = "Back up the table before applying this change."
            });
        }
    }
}
