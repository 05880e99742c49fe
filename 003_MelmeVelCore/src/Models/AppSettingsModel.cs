using System;
using System.Collections.Generic;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models
{
    
    /// Defines the aggregated application configurations.
    
    public sealed class AppSettingsModel
    {
        
        /// Gets or sets current theme mode.
        
        public ThemeMode Theme { get; set; } = ThemeMode.Dark;

        
        /// Gets or sets current application culture language.
        
        public AppLanguage Language { get; set; } = AppLanguage.English;

        
        /// Gets or sets the editor font family name.
        
        public string EditorFontFamily { get; set; } = "Consolas";

        
        /// Gets or sets the editor font size in points.
        
        public double EditorFontSize { get; set; } = 13.0;

        
        /// Gets or sets a value indicating whether intelligent completion is active.
        
        public bool EnableAutoComplete { get; set; } = true;

        
        /// Gets or sets a value indicating whether keywords should be uppercased.
        
        public bool AutoUppercaseKeywords { get; set; }

        
        /// Gets or sets a value indicating whether SQL should be auto-formatted on execute.
        
        public bool AutoFormatOnExecute { get; set; }

        
        /// Gets or sets default data grids row resultset limit (e.g. 1000, 2000).
        
        public int DefaultRowLimit { get; set; } = AppConstants.DefaultQueryLimit;

        
        /// Gets or sets a value indicating whether global destructive commands require confirmation.
        
        public bool ConfirmDestructiveStatements { get; set; } = true;

        
        /// Gets or sets a value indicating whether queries should commit implicitly.
        
        public bool AutoCommitByDefault { get; set; } = true;

        
        /// Gets or sets default export save path.
        
        public string? DefaultExportDirectory { get; set; }

        
        /// Gets or sets default backup save directory.
        
        public string? DefaultBackupDirectory { get; set; }

        
        /// Gets or sets auto-update channel subscriptions.
        
        public UpdateChannel UpdateChannel { get; set; } = UpdateChannel.Stable;

        
        /// Gets or sets a value indicating whether automated updates check.
        
        public bool CheckForUpdatesAutomatically { get; set; } = true;

        
        /// Gets or sets a value indicating whether tabs and targets should restore on boot.
        
        public bool RestoreSessionOnStartup { get; set; } = true;

        
        /// Gets or sets previous layout arrangement settings.
        
        public WindowLayoutModel WindowLayout { get; set; } = new WindowLayoutModel();

        
        /// Gets or sets a value indicating whether user wants telemetry tracking (disabled by default).
        
        public bool AllowTelemetry { get; set; }

        
        /// Gets or sets the last active connection identifier.
        
        public Guid? LastConnectionId { get; set; }

        
        /// Gets or sets SQL query history purging retention bounds.
        
        public int QueryHistoryRetentionDays { get; set; } = 90;

        
        /// Gets or sets SQL code formatter indentation preferences.
        
        public int FormatterIndentSize { get; set; } = 4;

        
        /// Gets or sets a value indicating whether NULL cells are rendered as text placeholders.
        
        public bool ShowNullPlaceholderInGrids { get; set; } = true;
    }

    
    /// Defines tracking window location, geometry, and user layouts.
    
    public sealed class WindowLayoutModel
    {
        
        /// Gets or sets the window absolute left offset.
        
        public double? Left { get; set; }

        
        /// Gets or sets the window absolute top offset.
        
        public double? Top { get; set; }

        
        /// Gets or sets window width.
        
        public double Width { get; set; } = 1280.0;

        
        /// Gets or sets window height.
        
        public double Height { get; set; } = 800.0;

        
        /// Gets or sets a value indicating whether window is maximized.
        
        public bool IsMaximized { get; set; }

        
        /// Gets or sets a value indicating whether sidebar is collapsed.
        
        public bool IsSidebarCollapsed { get; set; }

        
        /// Gets or sets sidebar panel width.
        
        public double SidebarWidth { get; set; } = 280.0;

        
        /// Gets or sets results grid panel height.
        
        public double ResultsPanelHeight { get; set; } = 300.0;

        
        /// Gets or sets identifiers of open tabs to restore.
        
        public List<string> OpenTabIdentifiers { get; set; } = new List<string>();
    }
}
