// Stand-in for the NorreRo host's plug-in SDK: the plug-in's own tables (declaration, queries, rows).
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

/// <summary>The plug-in's tables; the host implements it over its database.</summary>
public interface IPluginData
{
    /// <summary>A declared table by name. Every table has an "id" column (long, assigned on insert) besides the declared ones.</summary>
    IDataTable Table(string name);
    /// <summary>Runs work in one transaction: the IPluginData handed to work reads and writes inside it; the host commits
    /// when work returns and rolls back when it throws. Concurrent transactions must not interleave their writes (the shop
    /// takes a write lock by updating its "__lock" sequences row first). Returns work's value.</summary>
    Task<T> InTransactionAsync<T>(Func<IPluginData, Task<T>> work, CancellationToken ct = default);
}

/// <summary>One table; the host implements it. Values in dictionaries and filters are string, long/int, bool, DateTime (UTC)
/// or null; Json columns are written as JSON text.</summary>
public interface IDataTable
{
    /// <summary>The rows matching the query, in its order and page.</summary>
    Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default);
    /// <summary>The first row matching the query, null when none.</summary>
    Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default);
    /// <summary>The first row whose column equals value, null when none.</summary>
    Task<DataRow?> FindByAsync(string column, object? value, CancellationToken ct = default);
    /// <summary>The row with this id, null when none.</summary>
    Task<DataRow?> GetAsync(long id, CancellationToken ct = default);
    /// <summary>Inserts a row (columns left out take their declared default) and returns its new id; throws when a unique index is violated.</summary>
    Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    /// <summary>Sets these columns of the row with this id; answers how many rows changed (0 or 1).</summary>
    Task<int> UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    /// <summary>Sets these columns on every matching row; answers how many rows changed.</summary>
    Task<int> UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    /// <summary>Deletes the row with this id; answers how many rows went (0 or 1).</summary>
    Task<int> DeleteAsync(long id, CancellationToken ct = default);
    /// <summary>Deletes every matching row; answers how many.</summary>
    Task<int> DeleteWhereAsync(DataQuery query, CancellationToken ct = default);
    /// <summary>Atomically adds delta to an integer column of one row and returns the new value. When floor is set and the
    /// new value would fall below it, nothing changes and null is returned; null also when the row does not exist.</summary>
    Task<long?> IncrementAsync(long id, string column, long delta, long? floor, CancellationToken ct = default);
    /// <summary>Atomically adds one to valueColumn of the row whose nameColumn equals name and returns the new value
    /// (a counter row that does not exist yet is created with 1).</summary>
    Task<long> NextNumberAsync(string name, string nameColumn, string valueColumn, CancellationToken ct = default);
    /// <summary>How many rows match (paging ignored).</summary>
    Task<long> CountAsync(DataQuery query, CancellationToken ct = default);
}

/// <summary>Comparison of a filter. Greater, Less and NotEqual are older names of Gt, Lt and Ne.</summary>
public enum DataOp
{
    /// <summary>Equal; a null value means the column is null.</summary>
    Eq,
    Ne,
    Gt,
    Gte,
    Lt,
    Lte,
    /// <summary>Text contains the value, case-insensitively.</summary>
    Contains,
    /// <summary>The value is a collection; the column equals one of its items (an empty collection matches nothing).</summary>
    In,
    /// <summary>The column is null (or an empty text); the value is ignored.</summary>
    IsNull,
    Greater = Gt,
    Less = Lt,
    NotEqual = Ne,
}

/// <summary>One condition: column, comparison, value.</summary>
public sealed record DataFilter(string Column, DataOp Op, object? Value);

/// <summary>A sort key.</summary>
public sealed record DataOrder(string Column, bool Descending);

/// <summary>An immutable query description: all Filters must hold, and in each of the Groups at least one filter must hold.
/// The host evaluates it.</summary>
public sealed record DataQuery
{
    public IReadOnlyList<DataFilter> Filters { get; init; } = Array.Empty<DataFilter>();
    public IReadOnlyList<IReadOnlyList<DataFilter>> Groups { get; init; } = Array.Empty<IReadOnlyList<DataFilter>>();
    public IReadOnlyList<DataOrder> Orders { get; init; } = Array.Empty<DataOrder>();
    /// <summary>Rows to skip.</summary>
    public int Skip { get; init; }
    /// <summary>Most rows to return; null for all.</summary>
    public int? Take { get; init; }

    /// <summary>Every row.</summary>
    public static DataQuery Everything { get; } = new();

    public DataQuery Eq(string column, object? value) => Where(column, DataOp.Eq, value);

    public DataQuery Where(string column, DataOp op, object? value) =>
        this with { Filters = [.. Filters, new DataFilter(column, op, value)] };

    /// <summary>At least one of these filters must hold (an empty set matches nothing).</summary>
    public DataQuery Either(params DataFilter[] any) => this with { Groups = [.. Groups, any] };

    public DataQuery OrderBy(string column, bool descending = false) =>
        this with { Orders = [.. Orders, new DataOrder(column, descending)] };

    /// <summary>Skips skip rows and returns at most take.</summary>
    public DataQuery Page(int skip, int take) => this with { Skip = skip, Take = take };
}

/// <summary>A row as the host reads it: the id and the column values.</summary>
public sealed record DataRow(long Id, IReadOnlyDictionary<string, object?> Values)
{
    object? Raw(string column) => Values.TryGetValue(column, out var v) ? v : null;

    /// <summary>The column as text, "" for null.</summary>
    public string Text(string column) => Raw(column) switch
    {
        null => "",
        string s => s,
        DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        var o => o.ToString() ?? "",
    };

    /// <summary>The column as a whole number, 0 for null or text that is not one.</summary>
    public long Int(string column) => Raw(column) switch
    {
        null => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        double d => (long)d,
        decimal m => (long)m,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0,
        IConvertible c => c.ToInt64(CultureInfo.InvariantCulture),
        _ => 0,
    };

    /// <summary>The column as a flag: true, non-zero numbers, "1" and "true".</summary>
    public bool Bool(string column) => Raw(column) switch
    {
        null => false,
        bool b => b,
        string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => Int(column) != 0,
    };

    /// <summary>The column as a UTC time, null when empty.</summary>
    public DateTime? Timestamp(string column) => Raw(column) switch
    {
        null => null,
        DateTime d => d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime(),
        DateTimeOffset o => o.UtcDateTime,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) => d,
        _ => null,
    };

    /// <summary>The column parsed as JSON, null when empty or not JSON.</summary>
    public JsonNode? Json(string column)
    {
        var text = Text(column);
        if (text.Length == 0) return null;
        try { return JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>Table declarations; the host implements it and creates or migrates each table on install/start.</summary>
public interface IDataBuilder
{
    /// <summary>Declares a table; define adds its columns and indexes to the empty TableSpec it is given.</summary>
    void Table(string name, Func<TableSpec, TableSpec> define);
}

public enum ColumnKind
{
    Text,
    Int,
    Bool,
    Json,
    Timestamp,
}

/// <summary>One declared column. Default is the stored default as text (null for none).</summary>
public sealed record ColumnSpec(string Name, ColumnKind Kind, bool Required, string? Default, bool Unique = false);

/// <summary>One declared index.</summary>
public sealed record IndexSpec(IReadOnlyList<string> Columns, bool Unique);

/// <summary>A table declaration, built up immutably.</summary>
public sealed record TableSpec(string Name)
{
    public IReadOnlyList<ColumnSpec> Columns { get; init; } = Array.Empty<ColumnSpec>();
    public IReadOnlyList<IndexSpec> Indexes { get; init; } = Array.Empty<IndexSpec>();

    TableSpec Add(ColumnSpec c) => this with { Columns = [.. Columns, c] };

    /// <summary>A text column; unique makes the column unique on its own.</summary>
    public TableSpec Text(string name, bool required, bool unique, string? defaultValue) =>
        Add(new ColumnSpec(name, ColumnKind.Text, required, defaultValue, unique));
    public TableSpec Int(string name, bool required, string? defaultValue) =>
        Add(new ColumnSpec(name, ColumnKind.Int, required, defaultValue));
    public TableSpec Bool(string name, bool required, string? defaultValue) =>
        Add(new ColumnSpec(name, ColumnKind.Bool, required, defaultValue));
    public TableSpec Json(string name, bool required, string? defaultValue) =>
        Add(new ColumnSpec(name, ColumnKind.Json, required, defaultValue));
    public TableSpec Timestamp(string name, bool required) =>
        Add(new ColumnSpec(name, ColumnKind.Timestamp, required, null));
    public TableSpec Index(params string[] columns) => this with { Indexes = [.. Indexes, new IndexSpec(columns, false)] };
    public TableSpec UniqueIndex(params string[] columns) => this with { Indexes = [.. Indexes, new IndexSpec(columns, true)] };
}
