/*
 * Loads one page of a database table into a DataTable for grid editing, tracks the user's edits,
 * and writes them back one row at a time. InitializeAsync works out the key columns from the
 * primary key, or else from the first unique index, and then loads rows. The paging and filter
 * commands change PageNumber and go through RefreshAsync, which asks before it drops pending
 * edits. LoadRowsAsync builds a fresh table, swaps Table and View, and moves the change-tracking
 * handlers onto it so the pending counters follow it. SaveChangesAsync sends inserts, updates and
 * deletes through the edit service, using each row's loaded key values, and then reloads the page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVel.Application.Dtos;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Enums;
using MelmeVel.Core.Models;

namespace MelmeVel.App.ViewModels;

public sealed partial class DataEditorViewModel : DocumentViewModelBase
{
    private readonly IDataEditService _dataEditService;
    private readonly IMetadataService _metadataService;
    private readonly IExportService _exportService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Column names that identify a row in UPDATE and DELETE calls. When the list is empty,
    /// HasNoKey is set and adding, deleting and saving are closed.
    /// </summary>
    private List<string> _keyColumns = new();
    /// <summary>
    /// Table whose RowChanged and RowDeleted handlers are attached. It is kept so the handlers can
    /// be detached when a new page replaces it.
    /// </summary>
    private DataTable? _trackedTable;
    /// <summary>
    /// Page the shown rows came from. It is set only after a successful load and restored when the
    /// user cancels a refresh.
    /// </summary>
    private int _loadedPageNumber = 1;

    [ObservableProperty] private Guid _connectionId;
    [ObservableProperty] private string _schema = string.Empty;
    [ObservableProperty] private string _tableName = string.Empty;
    [ObservableProperty] private string? _whereClause;
    [ObservableProperty] private string? _orderByClause;
    [ObservableProperty] private int _pageNumber = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    private int _pageSize = 200;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    private long _totalRowCount;

    [ObservableProperty] private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    [NotifyPropertyChangedFor(nameof(CanApplyChanges))]
    [NotifyCanExecuteChangedFor(nameof(SaveChangesCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddRowCommand))]
    private bool _hasNoKey;

    [ObservableProperty] private string? _statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PendingSummary))]
    private int _pendingChangeCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApplyChanges))]
    [NotifyPropertyChangedFor(nameof(PendingSummary))]
    [NotifyCanExecuteChangedFor(nameof(SaveChangesCommand))]
    [NotifyCanExecuteChangedFor(nameof(DiscardChangesCommand))]
    private bool _hasPendingChanges;

    /// <summary>
    /// Replaced on every load. It starts as an empty table so bindings have something to show
    /// before the first load.
    /// </summary>
    public DataTable Table { get; private set; } = new();

    public DataEditorViewModel(
        IDataEditService dataEditService,
        IMetadataService metadataService,
        IExportService exportService,
        IDialogService dialogService)
    {
        _dataEditService = dataEditService;
        _metadataService = metadataService;
        _exportService = exportService;
        _dialogService = dialogService;

        View = Table.DefaultView;
    }

    public DataView View { get; private set; }

    /// <summary>
    /// Example: with 450 rows and PageSize 200, Ceiling(2.25) is 3, so page 1 reads "Sayfa 1 / 3".
    /// </summary>
    public string PageSummary => TotalRowCount <= 0
        ? "0 kayıt"
        : $"Sayfa {PageNumber} / {Math.Max(1, (int)Math.Ceiling(TotalRowCount / (double)PageSize))}  •  {TotalRowCount:N0} kayıt";

    public string PendingSummary => HasPendingChanges
        ? $"{PendingChangeCount} kaydedilmemiş değişiklik — Kaydet ile onaylayın"
        : "Değişiklik yok";

    /// <summary>
    /// Never below 1, so an empty result still has page 1. For example, 400 rows give 2 pages and
    /// 401 rows give 3.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalRowCount / (double)PageSize));

    public bool IsEditable => !HasNoKey;

    public bool CanApplyChanges => IsEditable && HasPendingChanges;

    public async Task InitializeAsync(Guid connectionId, string schema, string tableName)
    {
        ConnectionId = connectionId;
        Schema = schema;
        TableName = tableName;
        Title = tableName;

        try
        {
            // ConfigureAwait(true) keeps the continuations on the captured context, because the
            // properties set afterwards are bound to the view.
            var table = await _metadataService.GetTableDetailsAsync(connectionId, schema, tableName).ConfigureAwait(true);
            var pk = table.Columns.Where(c => c.IsPrimaryKey).Select(c => c.Name).ToList();
            if (pk.Count == 0)
            {
                // fallback: first unique index
                var unique = table.Indexes.FirstOrDefault(i => i.IsUnique);
                if (unique is not null)
                {
                    // Columns are ordered by their position in the index, so a composite key keeps
                    // the index's column order.
                    pk = unique.Columns.OrderBy(c => c.SequenceInIndex).Select(c => c.ColumnName).ToList();
                }
            }

            _keyColumns = pk;
            // This is set before the load, so LoadRowsAsync keeps the no-key message instead of
            // replacing it with a row count.
            HasNoKey = _keyColumns.Count == 0;

            if (HasNoKey)
            {
                StatusMessage = "Bu tabloda primary/unique key yok. Güvenlik için düzenleme kapalı.";
            }
        }
        catch (Exception ex)
        {
            // If metadata fails, the key is unknown, so editing is closed as for a table with no
            // key; rows are still loaded below.
            HasNoKey = true;
            StatusMessage = "Tablo bilgisi yüklenemedi: " + ex.Message;
        }

        // Rows are loaded even when there is no key or the metadata failed; the editing commands
        // stay disabled in those cases.
        await RefreshAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (HasPendingChanges)
        {
            bool confirmed = await _dialogService.ConfirmAsync(
                "Kaydedilmemiş değişiklikler",
                "Kaydedilmemiş değişiklikler var. Yenilemek hepsini iptal eder. Devam edilsin mi?").ConfigureAwait(true);
            if (!confirmed)
            {
                // A page or filter command may already have moved PageNumber; it goes back to the
                // page the rows on show came from.
                PageNumber = _loadedPageNumber;
                return;
            }
        }

        await LoadRowsAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private Task ApplyFilterAsync()
    {
        // The page resets to 1 because a page number that was valid under the old filter may be
        // past TotalPages under the new one.
        PageNumber = 1;
        return RefreshAsync();
    }

    [RelayCommand]
    private Task FirstPageAsync()
    {
        if (PageNumber <= 1) return Task.CompletedTask;
        PageNumber = 1;
        return RefreshAsync();
    }

    [RelayCommand]
    private Task NextPageAsync()
    {
        // TotalPages comes from the TotalRowCount of the last load.
        if (PageNumber >= TotalPages) return Task.CompletedTask;
        PageNumber++;
        return RefreshAsync();
    }

    [RelayCommand]
    private Task PreviousPageAsync()
    {
        if (PageNumber <= 1) return Task.CompletedTask;
        PageNumber--;
        return RefreshAsync();
    }

    [RelayCommand]
    private Task LastPageAsync()
    {
        if (PageNumber >= TotalPages) return Task.CompletedTask;
        PageNumber = TotalPages;
        return RefreshAsync();
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        string? path = await _dialogService.ShowSaveFileDialogAsync(
            "Tablo dışa aktar",
            "CSV (*.csv)|*.csv|JSON (*.json)|*.json|Excel (*.xlsx)|*.xlsx|SQL (*.sql)|*.sql",
            TableName + ".csv").ConfigureAwait(true);
        // A null or empty path means the dialog was cancelled.
        if (string.IsNullOrEmpty(path)) return;

        // The format follows the chosen file's extension, compared in lower case. For example,
        // "Data.XLSX" gives Xlsx, and an unknown or missing extension falls back to Csv.
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var format = extension switch
        {
            ".json" => ExportFormat.Json,
            ".xlsx" => ExportFormat.Xlsx,
            ".sql" => ExportFormat.Sql,
            ".tsv" => ExportFormat.Tsv,
            _ => ExportFormat.Csv
        };

        try
        {
            await _exportService.ExportAsync(new ExportRequestDto
            {
                ConnectionId = ConnectionId,
                Schema = Schema,
                TableNames = new[] { TableName },
                Format = format,
                DestinationPath = path,
                IncludeStructure = false,
                IncludeData = true
            }).ConfigureAwait(true);

            await _dialogService.ShowInformationAsync("Dışa aktarma", "Veriler kaydedildi:\n" + path).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Dışa aktarma hatası", ex.Message).ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void AddRow()
    {
        // The columns are typed object and have no defaults, so the new row starts with every cell
        // DBNull. Its Added state counts as a pending change.
        var row = Table.NewRow();
        Table.Rows.Add(row);
        StatusMessage = "Yeni satır eklendi. Alanları doldurup Kaydet'e basın.";
        UpdatePendingState();
    }

    /// <summary>Grid'de seçilen satır(lar)ı silinecek olarak işaretler.</summary>
    public void MarkRowsForDeletion(IEnumerable<DataRowView> rows)
    {
        // This is a plain method rather than a command with CanExecute, so it checks the key rule
        // itself.
        if (!IsEditable)
        {
            return;
        }

        // The rows are copied first because deleting an Added row removes it from the table and
        // the view, which changes the sequence being enumerated. Such a row leaves nothing
        // pending.
        foreach (DataRowView view in rows.ToList())
        {
            if (view.Row.RowState != DataRowState.Deleted)
            {
                view.Row.Delete();
            }
        }

        StatusMessage = "Satır(lar) silinmek üzere işaretlendi. Kaydet ile onaylayın.";
        UpdatePendingState();
    }

    [RelayCommand(CanExecute = nameof(CanApplyChanges))]
    private async Task SaveChangesAsync()
    {
        // GetChanges returns null when no row has changed.
        var changes = Table.GetChanges();
        if (changes is null)
        {
            StatusMessage = "Kaydedilecek değişiklik yok.";
            return;
        }

        // Only deletions need confirmation. Declining returns before anything is sent, so every
        // change stays pending.
        int deletedCount = changes.Rows.Cast<DataRow>().Count(r => r.RowState == DataRowState.Deleted);
        if (deletedCount > 0)
        {
            bool confirmed = await _dialogService.ConfirmAsync(
                "Satır sil",
                $"{deletedCount} satır kalıcı olarak silinecek. Emin misiniz?").ConfigureAwait(true);
            if (!confirmed)
            {
                return;
            }
        }

        IsBusy = true;
        try
        {
            int inserted = 0, updated = 0, deleted = 0;
            // The rows are copied to a list because accepting a Deleted row removes it from Rows,
            // which would change the collection during the loop.
            var rows = Table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Unchanged).ToList();

            foreach (DataRow row in rows)
            {
                switch (row.RowState)
                {
                    case DataRowState.Added:
                    {
                        var values = ToInsertDictionary(row);
                        // An added row with every cell empty stops the save. The exception is
                        // caught below, and rows handled before it have already been sent and
                        // accepted.
                        if (values.Count == 0)
                        {
                            throw new InvalidOperationException("Yeni satır için en az bir alan doldurun.");
                        }

                        await _dataEditService.InsertRowAsync(ConnectionId, Schema, TableName, values).ConfigureAwait(true);
                        inserted++;
                        break;
                    }
                    case DataRowState.Modified:
                    {
                        // The Original version lets a row whose key cells were edited still be
                        // found by the key it was loaded with.
                        var keyValues = ToKeyDictionary(row, DataRowVersion.Original);
                        var updates = ToUpdateDictionary(row);
                        await _dataEditService.UpdateRowAsync(ConnectionId, Schema, TableName, keyValues, updates).ConfigureAwait(true);
                        updated++;
                        break;
                    }
                    case DataRowState.Deleted:
                    {
                        // A Deleted row has no Current version, so only its Original values can be
                        // read.
                        var keyValues = ToKeyDictionary(row, DataRowVersion.Original);
                        await _dataEditService.DeleteRowAsync(ConnectionId, Schema, TableName, keyValues).ConfigureAwait(true);
                        deleted++;
                        break;
                    }
                }

                // A row is accepted as soon as its statement has gone through, so a failure
                // part-way leaves only the rows not yet sent marked as pending.
                row.AcceptChanges();
            }

            Table.AcceptChanges();
            UpdatePendingState();
            // The reload shows the values as the database now holds them, including those the
            // insert did not set.
            await LoadRowsAsync().ConfigureAwait(true);
            // This is set after the reload so it replaces the "rows loaded" message from
            // LoadRowsAsync.
            StatusMessage = $"Kaydedildi: +{inserted} ekleme, {updated} güncelleme, -{deleted} silme.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Kaydetme hatası: " + ex.Message;
            await _dialogService.ShowErrorAsync("Kaydetme hatası", ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasPendingChanges))]
    private void DiscardChanges()
    {
        // RejectChanges drops added rows and restores modified and deleted rows to their loaded
        // values.
        Table.RejectChanges();
        UpdatePendingState();
        StatusMessage = "Değişiklikler geri alındı.";
    }

    public IReadOnlyList<string> KeyColumns => _keyColumns;

    /// <summary>
    /// The handlers are detached from the previous page's table so it no longer drives the pending
    /// state. The counters are then recomputed for the new table.
    /// </summary>
    private void WireChangeTracking(DataTable table)
    {
        if (_trackedTable is not null)
        {
            _trackedTable.RowChanged -= OnTableChanged;
            _trackedTable.RowDeleted -= OnTableChanged;
        }

        _trackedTable = table;
        table.RowChanged += OnTableChanged;
        table.RowDeleted += OnTableChanged;
        UpdatePendingState();
    }

    /// <summary>
    /// Every row event on the tracked table, whether an edit, add, commit or delete, recomputes the
    /// counters.
    /// </summary>
    private void OnTableChanged(object? sender, DataRowChangeEventArgs e) => UpdatePendingState();

    private void UpdatePendingState()
    {
        // The count is of changed rows, not cells, so a row edited in three cells counts once.
        var changes = Table.GetChanges();
        PendingChangeCount = changes?.Rows.Count ?? 0;
        HasPendingChanges = PendingChangeCount > 0;
    }

    private async Task LoadRowsAsync()
    {
        IsBusy = true;
        try
        {
            // The count and the rows use the same normalized filter, so TotalPages matches the
            // rows returned.
            TotalRowCount = await _dataEditService.GetRowCountAsync(ConnectionId, Schema, TableName, NormalizeFilter(WhereClause)).ConfigureAwait(true);

            var result = await _dataEditService.GetRowsAsync(
                ConnectionId, Schema, TableName,
                NormalizeFilter(WhereClause), NormalizeFilter(OrderByClause),
                PageNumber, PageSize).ConfigureAwait(true);

            var table = BuildTable(result);
            Table = table;
            View = table.DefaultView;
            WireChangeTracking(table);
            _loadedPageNumber = PageNumber;

            // Table and View have plain setters and PageSummary is computed, so their change
            // notifications are raised here by hand.
            OnPropertyChanged(nameof(Table));
            OnPropertyChanged(nameof(View));
            OnPropertyChanged(nameof(PageSummary));
            // A table without a key keeps its warning instead of the row count.
            StatusMessage = HasNoKey ? StatusMessage : $"{Table.Rows.Count:N0} satır yüklendi.";
        }
        catch (Exception ex)
        {
            // On failure, the previous table stays shown and wired, and _loadedPageNumber keeps
            // its old value.
            StatusMessage = "Veri yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static Dictionary<string, object?> ToInsertDictionary(DataRow row)
    {
        var result = new Dictionary<string, object?>();
        foreach (DataColumn col in row.Table.Columns)
        {
            object? value = row[col, DataRowVersion.Current];
            // Empty cells are left out so the database can apply its own values. For example, a
            // row with only Name filled gives {Name: value}.
            if (value is DBNull || value is null) continue;
            result[col.ColumnName] = value;
        }
        return result;
    }

    private Dictionary<string, object?> ToUpdateDictionary(DataRow row)
    {
        var result = new Dictionary<string, object?>();
        foreach (DataColumn col in row.Table.Columns)
        {
            // A key column is part of the SET list only when its value was edited. Its loaded value
            // identifies the row through ToKeyDictionary.
            if (_keyColumns.Contains(col.ColumnName) && Equals(row[col, DataRowVersion.Original], row[col, DataRowVersion.Current])) continue;
            // Every other column goes into the SET list even if it was not edited, with DBNull
            // sent as null.
            object? value = row[col, DataRowVersion.Current];
            result[col.ColumnName] = value is DBNull ? null : value;
        }
        return result;
    }

    private Dictionary<string, object?> ToKeyDictionary(DataRow row, DataRowVersion version)
    {
        var result = new Dictionary<string, object?>();
        foreach (string key in _keyColumns)
        {
            // A key column that is absent from the loaded columns, for example one renamed by
            // BuildTable, is skipped.
            if (!row.Table.Columns.Contains(key)) continue;
            object? value = row[key, version];
            result[key] = value is DBNull ? null : value;
        }
        return result;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? NormalizeFilter(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static DataTable BuildTable(QueryResult result)
    {
        var table = new DataTable();
        // Only the first statement's result is used. When there is none, the table has no columns
        // and no rows.
        var statement = result.Statements.FirstOrDefault();
        if (statement is null)
        {
            return table;
        }

        foreach (string column in statement.ColumnNames)
        {
            string name = column;
            int suffix = 1;
            // Duplicate names get a numeric suffix: three columns named "Id" become Id, Id_1 and
            // Id_2. The Contains check ignores case.
            while (table.Columns.Contains(name))
            {
                name = column + "_" + (suffix++);
            }
            // The object type lets any provider value be stored without conversion.
            table.Columns.Add(name, typeof(object));
        }

        foreach (object?[] row in statement.Rows)
        {
            var dataRow = table.NewRow();
            // Both lengths are checked, so a short row leaves its trailing cells DBNull and a long
            // row is cut to the column count.
            for (int i = 0; i < row.Length && i < table.Columns.Count; i++)
            {
                dataRow[i] = row[i] ?? DBNull.Value;
            }
            table.Rows.Add(dataRow);
        }

        // Accepting the loaded rows marks them Unchanged, so they are not counted as pending
        // inserts.
        table.AcceptChanges();
        return table;
    }
}
