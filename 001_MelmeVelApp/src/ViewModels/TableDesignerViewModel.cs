/*
 * Backs a visual table editor: InitializeAsync loads a table design through the designer service,
 * keeps a detached copy as the diff baseline in _original, and copies the design into bindable
 * properties and three collections. Commands let the user add and remove columns, indexes and
 * foreign keys. Preview and Apply rebuild a proposed model from those fields, including the names
 * removed since the baseline. Apply first analyses risk and may ask for confirmation. After it
 * succeeds, it reloads the table so the baseline matches the server. InitializeAsync is expected
 * to run before the commands, because ConnectionId, Schema and _original are only set there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Constants;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

/// <summary>
/// Backs the visual Table Designer. Edits a local document; applies changes
/// through <see cref="ITableDesignerService"/>, which renders the SQL and
/// surfaces destructive-change warnings before anything reaches MySQL.
/// </summary>
public sealed partial class TableDesignerViewModel : DocumentViewModelBase
{
    private readonly ITableDesignerService _tableDesignerService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// This is the baseline passed to script generation, risk analysis and apply. It is replaced
    /// only by InitializeAsync and by a successful Apply.
    /// </summary>
    private TableDesignModel? _original; // null for a brand-new table

    [ObservableProperty]
    private Guid _connectionId;

    [ObservableProperty]
    private string _schema = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _engine = "InnoDB";

    [ObservableProperty]
    private string _characterSet = AppConstants.DefaultCharset;

    [ObservableProperty]
    private string? _collation;

    [ObservableProperty]
    private string? _comment;

    [ObservableProperty]
    private bool _isNewTable;

    [ObservableProperty]
    private string _sqlPreview = string.Empty;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    public ObservableCollection<ColumnDesignModel> Columns { get; } = new();

    public ObservableCollection<IndexEditRow> Indexes { get; } = new();

    public ObservableCollection<ForeignKeyEditRow> ForeignKeys { get; } = new();

    public TableDesignerViewModel(ITableDesignerService tableDesignerService, IDialogService dialogService)
    {
        _tableDesignerService = tableDesignerService;
        _dialogService = dialogService;
    }

    /// <summary>
    /// Binds the designer to a connection and source table. Called after the
    /// view model is resolved from DI (a constructor cannot carry these values
    /// without forcing a factory for every call site).
    /// </summary>
    public async Task InitializeAsync(Guid connectionId, string schema, string? tableName = null)
    {
        ConnectionId = connectionId;
        Schema = schema;
        // A null table name selects create mode, and the service is asked to load a design for a
        // table that does not exist yet.
        IsNewTable = tableName is null;
        Title = tableName ?? "New Table";

        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property and collection
            // updates below happen where the bindings live.
            var design = await _tableDesignerService.LoadDesignAsync(connectionId, schema, tableName).ConfigureAwait(true);
            // Columns later holds the loaded design's own column objects, so the baseline must be
            // a separate copy. Otherwise grid edits would also change it, and no difference would
            // be seen.
            _original = tableName is null ? null : Clone(design);
            ApplyDesignToFields(design);
        }
        catch (Exception ex)
        {
            // On failure the fields keep their earlier values, and _original is left as it was
            // (null on a first call).
            StatusMessage = $"Failed to load table design: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AddColumn()
    {
        // Both the name suffix and the position come from the current count: with three columns
        // the new one is column4 at position 4.
        Columns.Add(new ColumnDesignModel
        {
            Name = $"column{Columns.Count + 1}",
            DataType = "VARCHAR",
            Length = 255,
            IsNullable = true,
            IsNew = true,
            OrdinalPosition = Columns.Count + 1
        });
    }

    [RelayCommand]
    private void RemoveColumn(ColumnDesignModel? column)
    {
        if (column is null)
        {
            return;
        }

        // A removed pre-existing column is not dropped here. BuildProposedModel finds its name
        // missing and lists it in RemovedColumnNames.
        Columns.Remove(column);
    }

    [RelayCommand]
    private void AddIndex()
    {
        Indexes.Add(new IndexEditRow { Name = $"idx_{Indexes.Count + 1}" });
    }

    [RelayCommand]
    private void RemoveIndex(IndexEditRow? index)
    {
        if (index is null)
        {
            return;
        }

        // Removal is only detected by name, so renaming an index row also reports the old name as
        // removed.
        Indexes.Remove(index);
    }

    [RelayCommand]
    private void AddForeignKey()
    {
        ForeignKeys.Add(new ForeignKeyEditRow { Name = $"fk_{ForeignKeys.Count + 1}" });
    }

    [RelayCommand]
    private void RemoveForeignKey(ForeignKeyEditRow? foreignKey)
    {
        if (foreignKey is null)
        {
            return;
        }

        ForeignKeys.Remove(foreignKey);
    }

    [RelayCommand]
    private async Task PreviewSqlAsync()
    {
        try
        {
            var proposed = BuildProposedModel();
            // For a new table _original is null, so the service gets no baseline to diff against.
            SqlPreview = await _tableDesignerService.GenerateScriptAsync(_original, proposed).ConfigureAwait(true);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not generate SQL: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // The name is only checked here, so Preview still runs with an empty name.
        if (string.IsNullOrWhiteSpace(Name))
        {
            StatusMessage = "A table name is required.";
            return;
        }

        IsBusy = true;
        try
        {
            var proposed = BuildProposedModel();

            // Analyze risk and confirm before anything touches the server.
            var risk = await _tableDesignerService.AnalyzeRiskAsync(_original, proposed).ConfigureAwait(true);
            // Each finding becomes one line showing its level and description, listed under the
            // overall risk.
            if (risk.RequiresConfirmation)
            {
                var details = string.Join(Environment.NewLine,
                    risk.Findings.Select(f => $"• [{f.Level}] {f.Description}"));

                var confirmed = await _dialogService.ConfirmAsync(
                    "Confirm table changes",
                    $"This change was flagged as {risk.OverallRisk} risk:{Environment.NewLine}{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}Proceed anyway?")
                    .ConfigureAwait(true);

                // Returning here skips the apply, and the finally block still clears IsBusy.
                if (!confirmed)
                {
                    return;
                }
            }

            await _tableDesignerService.ApplyDesignAsync(ConnectionId, _original, proposed).ConfigureAwait(true);

            StatusMessage = "Table design applied successfully.";
            Title = Name;
            // The baseline and the grid are reloaded from the server, so the next Apply diffs
            // against the table as it now is (renamed columns included) rather than the state
            // from load time.
            var applied = await _tableDesignerService.LoadDesignAsync(ConnectionId, Schema, proposed.Name).ConfigureAwait(true);
            _original = Clone(applied);
            // This replaces the grid's objects with freshly loaded ones, so the IsNew flags and
            // OriginalName values match the server again.
            ApplyDesignToFields(applied);
            IsNewTable = false;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Apply failed: {ex.Message}";
            // The error is shown in two places: the status line and a dialog. The baseline and
            // fields keep their pre-apply values.
            await _dialogService.ShowErrorAsync("Apply failed", ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyDesignToFields(TableDesignModel design)
    {
        Name = design.Name;
        Engine = design.Engine;
        CharacterSet = design.CharacterSet;
        Collation = design.Collation;
        Comment = design.Comment;

        Columns.Clear();
        // Rows are listed by OrdinalPosition rather than in the order the service returned them.
        foreach (var column in design.Columns.OrderBy(c => c.OrdinalPosition))
        {
            Columns.Add(column);
        }

        Indexes.Clear();
        // Primary-key indexes get no edit row, and BuildProposedModel also leaves them out of
        // RemovedIndexNames, so this grid can never drop them.
        foreach (var index in design.Indexes.Where(i => !i.IsPrimaryKey))
        {
            Indexes.Add(IndexEditRow.FromIndexInfo(index));
        }

        ForeignKeys.Clear();
        foreach (var foreignKey in design.ForeignKeys)
        {
            ForeignKeys.Add(ForeignKeyEditRow.FromForeignKeyInfo(foreignKey));
        }
    }

    /// <summary>
    /// Builds the target model from the current fields, detecting which
    /// pre-existing columns/indexes/foreign keys were removed by the user so
    /// the planner emits DROP statements for them.
    /// </summary>
    private TableDesignModel BuildProposedModel()
    {
        // OriginalName comes from the baseline, which Clone sets to the loaded name. A new table
        // falls back to the current untrimmed Name, while Name itself is trimmed.
        var model = new TableDesignModel
        {
            Schema = Schema,
            OriginalName = _original?.OriginalName ?? Name,
            Name = Name.Trim(),
            Engine = Engine,
            CharacterSet = CharacterSet,
            Collation = Collation,
            Comment = Comment,
            IsNewTable = IsNewTable,
            Columns = Columns.ToList(),
            Indexes = Indexes.Select(i => i.ToIndexInfo()).ToList(),
            ForeignKeys = ForeignKeys.Select(f => f.ToForeignKeyInfo()).ToList()
        };

        if (_original is not null)
        {
            // Columns are matched on OriginalName, and rows with a null OriginalName are ignored.
            // A renamed column keeps its OriginalName, so it is not seen as removed. Example:
            // baseline a, b, c and a grid with a and b2 (OriginalName b) gives RemovedColumnNames
            // = [c].
            var currentColumnNames = Columns.Where(c => c.OriginalName is not null).Select(c => c.OriginalName!).ToHashSet();
            model.RemovedColumnNames = _original.Columns
                .Where(c => c.OriginalName is not null && !currentColumnNames.Contains(c.OriginalName))
                .Select(c => c.OriginalName!)
                .ToList();

            // Indexes are matched on their current name only. If idx_x is renamed to idx_y, idx_x
            // is listed as removed and idx_y arrives as an ordinary index.
            var currentIndexNames = Indexes.Select(i => i.Name).ToHashSet();
            model.RemovedIndexNames = _original.Indexes
                .Where(i => !i.IsPrimaryKey && !currentIndexNames.Contains(i.Name))
                .Select(i => i.Name)
                .ToList();

            var currentFkNames = ForeignKeys.Select(f => f.Name).ToHashSet();
            // Foreign keys follow the same name-only rule, and every baseline key whose name is
            // missing from the grid is listed for removal.
            model.RemovedForeignKeyNames = _original.ForeignKeys
                .Where(f => !currentFkNames.Contains(f.Name))
                .Select(f => f.Name)
                .ToList();
        }

        return model;
    }

    private static TableDesignModel Clone(TableDesignModel source)
    {
        // The copy is marked as an existing table whose name is its own OriginalName, which is how
        // BuildProposedModel later reads the pre-edit name.
        return new TableDesignModel
        {
            Schema = source.Schema,
            OriginalName = source.Name,
            Name = source.Name,
            Engine = source.Engine,
            CharacterSet = source.CharacterSet,
            Collation = source.Collation,
            Comment = source.Comment,
            IsNewTable = false,
            Columns = source.Columns.Select(c => new ColumnDesignModel
            {
                OriginalName = c.Name,
                Name = c.Name,
                DataType = c.DataType,
                Length = c.Length,
                Precision = c.Precision,
                Scale = c.Scale,
                EnumValues = new List<string>(c.EnumValues),
                IsNullable = c.IsNullable,
                IsUnsigned = c.IsUnsigned,
                IsAutoIncrement = c.IsAutoIncrement,
                IsPrimaryKey = c.IsPrimaryKey,
                DefaultValue = c.DefaultValue,
                IsDefaultExpression = c.IsDefaultExpression,
                GenerationExpression = c.GenerationExpression,
                IsStoredGenerated = c.IsStoredGenerated,
                CharacterSet = c.CharacterSet,
                Collation = c.Collation,
                Comment = c.Comment,
                IsNew = false,
                OrdinalPosition = c.OrdinalPosition
            }).ToList(),
            Indexes = source.Indexes.ToList(),
            ForeignKeys = source.ForeignKeys.ToList()
        };
    }
}
