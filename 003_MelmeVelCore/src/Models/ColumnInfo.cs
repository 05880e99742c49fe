using System.Collections.Generic;

namespace MelmeVel.Core.Models
{
    /// Represents a full database column profile retrieved from the database schema information.
    
    public sealed class ColumnInfo
    {
        
        /// Gets or sets the name of the column.
        
        public string Name { get; set; } = string.Empty;

        
        /// Gets or sets the position of the column in the table structure.
        
        public int OrdinalPosition { get; set; }

        
        /// Gets or sets the primitive data type of the column (e.g. varchar, int, datetime).
        
        public string DataType { get; set; } = string.Empty;

        
        /// Gets or sets the full data type definition including size parameters (e.g. varchar(255), int unsigned).
        
        public string ColumnType { get; set; } = string.Empty;

        
        /// Gets or sets the maximum character length for string or binary fields.
        
        public long? CharacterMaxLength { get; set; }

        
        /// Gets or sets the numeric precision for numeric columns.
        
        public int? NumericPrecision { get; set; }

        
        /// Gets or sets the numeric scale for decimal columns.
        
        public int? NumericScale { get; set; }

        
        /// Gets or sets a value indicating whether the column supports NULL values.
        
        public bool IsNullable { get; set; } = true;

        
        /// Gets or sets the default column value.
        
        public string? DefaultValue { get; set; }

        
        /// Gets or sets a value indicating whether the default is an SQL expression.
        
        public bool IsDefaultExpression { get; set; }

        
        /// Gets or sets a value indicating whether the column is an AUTO_INCREMENT field.
        
        public bool IsAutoIncrement { get; set; }

        
        /// Gets or sets a value indicating whether the column is part of the primary key.
        
        public bool IsPrimaryKey { get; set; }

        
        /// Gets or sets a value indicating whether the column has a unique constraint.
        
        public bool IsUnique { get; set; }

        
        /// Gets or sets the character encoding set.
        
        public string? CharacterSet { get; set; }

        
        /// Gets or sets the string collation configuration.
        
        public string? Collation { get; set; }

        
        /// Gets or sets the expression for a generated / virtual column.
        
        public string? GenerationExpression { get; set; }

        
        /// Gets or sets a value indicating whether a generated column is stored rather than virtual.
        
        public bool IsStoredGenerated { get; set; }

        
        /// Gets or sets a value indicating whether the column is invisible.
        
        public bool IsInvisible { get; set; }

        
        /// Gets or sets the user’s column comment.
        
        public string? Comment { get; set; }

        
        /// Gets or sets the spatial reference system id.
        
        public int? Srid { get; set; }

        
        /// Gets or sets ordered valid values of enum/set columns.
        
        public IReadOnlyList<string>? EnumValues { get; set; }

        
        /// Gets or sets additional column options.
        
        public string? Extra { get; set; }
    }
}
