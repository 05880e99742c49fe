/*
 * Turns a server type and a reported version string into a ServerCapabilities set of feature
 * flags. Detect parses the version with ParseVersion, then sets each flag true only when the type
 * matches and the version reaches that product's minimum. ServerType.Unknown, or a version that
 * fails to parse, therefore leaves every feature flag false. MaxIdentifierLength is fixed at 64
 * for both products.
 */
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.Core.Capabilities;

public static class ServerCapabilityDetector
{
    public static ServerCapabilities Detect(ServerType serverType, string versionString)
    {
        Version version = ParseVersion(versionString);
        bool isMySql = serverType == ServerType.MySql;
        bool isMariaDb = serverType == ServerType.MariaDb;

        // Version treats a missing part as lower than zero, so "8.0" parses with Build -1 and
        // falls below new Version(8, 0, 0); window functions would stay false for it.
        return new ServerCapabilities
        {
            ServerType = serverType,
            ParsedVersion = version,

            SupportsCheckConstraints = (isMySql && version >= new Version(8, 0, 16)) || (isMariaDb && version >= new Version(10, 2, 1)),
            SupportsWindowFunctions = (isMySql && version >= new Version(8, 0, 0)) || (isMariaDb && version >= new Version(10, 2, 0)),
            SupportsCommonTableExpressions = (isMySql && version >= new Version(8, 0, 0)) || (isMariaDb && version >= new Version(10, 2, 0)),
            SupportsJsonDataType = (isMySql && version >= new Version(5, 7, 8)) || (isMariaDb && version >= new Version(10, 2, 7)),
            SupportsGeneratedColumns = (isMySql && version >= new Version(5, 7, 6)) || (isMariaDb && version >= new Version(5, 2, 0)),
            SupportsInvisibleColumns = isMariaDb && version >= new Version(10, 3, 3),
            SupportsRoles = (isMySql && version >= new Version(8, 0, 0)) || (isMariaDb && version >= new Version(10, 0, 5)),
            SupportsCachingSha2Password = isMySql && version >= new Version(8, 0, 0),
            SupportsInstantAddColumn = isMySql && version >= new Version(8, 0, 12),
            SupportsDescendingIndexes = (isMySql && version >= new Version(8, 0, 0)) || (isMariaDb && version >= new Version(10, 8, 0)),
            SupportsHistogramStatistics = isMySql && version >= new Version(8, 0, 0),
            SupportsAtomicDdl = isMySql && version >= new Version(8, 0, 0),
            SupportsSystemVersionedTables = isMariaDb && version >= new Version(10, 3, 4),
            SupportsSequences = isMariaDb && version >= new Version(10, 3, 1),
            SupportsGtid = (isMySql && version >= new Version(5, 6, 5)) || (isMariaDb && version >= new Version(10, 0, 2)),
            SupportsResourceGroups = isMySql && version >= new Version(8, 0, 3),
            SupportsSpatialIndexes = (isMySql && version >= new Version(5, 7, 5)) || (isMariaDb && version >= new Version(5, 3, 0)),
            SupportsFullTextIndexesOnInnoDb = (isMySql && version >= new Version(5, 6, 4)) || (isMariaDb && version >= new Version(10, 0, 5)),
            SupportsExplainAnalyze = (isMySql && version >= new Version(8, 0, 18)) || (isMariaDb && version >= new Version(10, 1, 0)),
            SupportsMultiValuedIndexes = isMySql && version >= new Version(8, 0, 17),
            SupportsDefaultExpressions = (isMySql && version >= new Version(8, 0, 13)) || (isMariaDb && version >= new Version(10, 2, 1)),
            MaxIdentifierLength = 64
        };
    }

    private static Version ParseVersion(string versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
        {
            return new Version(0, 0, 0);
        }

        // Keeps only the text before the first hyphen, so "10.6.12-MariaDB-log" becomes "10.6.12".
        // A suffix after a space is not removed and makes the parse fail.
        string[] parts = versionString.Split('-', 2);
        string numericPart = parts[0].Trim();

        // TryParse needs two to four numeric parts, so "8" alone maps to 0.0.0, which is below
        // every threshold in Detect.
        return Version.TryParse(numericPart, out Version? result) ? result : new Version(0, 0, 0);
    }
}
