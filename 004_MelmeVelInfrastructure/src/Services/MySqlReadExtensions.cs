using System.Globalization;
using System.Text;
using MySqlConnector;

namespace MelmeVel.Infrastructure.Services;

/// <summary>
/// Small helpers for reading the server's answers: a parameterised query mapped row by row, and
/// typed reads of a named column that turn DBNull into null.
/// </summary>
internal static class MySqlReadExtensions
{
    /// <summary>Runs a query whose values are bound as parameters and maps every row.</summary>
    public static async Task<List<T>> ReadListAsync<T>(this MySqlConnection db, string sql, Func<MySqlDataReader, T> map,
        CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = db.CreateCommand(sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var list = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            list.Add(map(reader));
        }

        return list;
    }

    /// <summary>A command with its values bound as parameters (null as DBNull).</summary>
    public static MySqlCommand CreateCommand(this MySqlConnection db, string sql, IEnumerable<(string Name, object? Value)> parameters)
    {
        var command = new MySqlCommand(sql, db);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>The current row's values, with DBNull as null.</summary>
    public static object?[] ReadRow(this MySqlDataReader reader)
    {
        var row = new object[reader.FieldCount];
        reader.GetValues(row);
        return Array.ConvertAll(row, v => v is DBNull ? null : (object?)v);
    }

    /// <summary>A column as text; binary-collated metadata columns arrive as bytes and are read as UTF-8.</summary>
    public static string? Text(this MySqlDataReader reader, string column) => reader[column] switch
    {
        DBNull or null => null,
        byte[] bytes => Encoding.UTF8.GetString(bytes),
        var value => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    public static long? Long(this MySqlDataReader reader, string column) =>
        reader[column] is DBNull or null ? null : Convert.ToInt64(reader[column], CultureInfo.InvariantCulture);

    public static DateTime? Date(this MySqlDataReader reader, string column) =>
        reader[column] is DateTime value ? value : null;
}
