namespace MelmeVel.Core.Models
{
    
    /// Represents a database (schema) metadata item.
    
    public sealed class DatabaseInfo
    {
        
        /// Gets or sets the name of the database/schema.
        
        public string Name { get; set; } = string.Empty;

        
        /// Gets or sets the default character encoding set for the database.
        
        public string? CharacterSet { get; set; }

        
        /// Gets or sets the default collation algorithm for the database.
        
        public string? Collation { get; set; }

        
        /// Gets or sets the total count of tables inside the schema.
        
        public int? TableCount { get; set; }

        
        /// Gets or sets the total count of views inside the schema.
        
        public int? ViewCount { get; set; }

        
        /// Gets or sets the estimated size of the database in bytes.
        
        public long? SizeInBytes { get; set; }

        
        /// Gets or sets a value indicating whether the database is a system schema (information_schema, mysql, etc).
        
        public bool IsSystemSchema { get; set; }
    }
}
