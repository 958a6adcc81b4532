// Stands in for the NorreRo host: the plug-in's tables, kept in memory (filters, order, paging, counts,
// increments with a floor, numbering, transactions that roll back when their work throws).
using System.Collections;
using System.Globalization;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Host;

/// <summary>All tables of the plug-in. One gate serialises writers; a transaction holds it for its whole work.</summary>
public sealed class MemoryData
{
    readonly Dictionary<string, MemoryTable> _tables = new(StringComparer.Ordinal);
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly AsyncLocal<bool> _inside = new();

    public void Declare(TableSpec spec) => _tables[spec.Name] = new MemoryTable(spec);

    internal MemoryTable Get(string name) =>
        _tables.TryGetValue(name, out var t) ? t : throw new InvalidOperationException($"Table '{name}' is not declared.");

    public IPluginData Access() => new DataAccess(this);

    /// <summary>Runs one step under the gate, unless the caller already holds it (inside a transaction).</summary>
    internal async Task<T> Step<T>(Func<T> step)
    {
        if (_inside.Value) return step();
        await _gate.WaitAsync();
        try { return step(); }
        finally { _gate.Release(); }
    }

    internal async Task<T> Transaction<T>(Func<Task<T>> work)
    {
        if (_inside.Value) return await work();
        await _gate.WaitAsync();
        var saved = _tables.ToDictionary(kv => kv.Key, kv => kv.Value.Snapshot());
        try
        {
            _inside.Value = true;
            return await work();
        }
        catch
        {
            foreach (var (name, rows) in saved) _tables[name].Restore(rows);
            throw;
        }
        finally
        {
            _inside.Value = false;
            _gate.Release();
        }
    }

    sealed class DataAccess(MemoryData store) : IPluginData
    {
        public IDataTable Table(string name) => new TableAccess(store, store.Get(name));

        public Task<T> InTransactionAsync<T>(Func<IPluginData, Task<T>> work, CancellationToken ct = default) =>
            store.Transaction(() => work(this));
    }

    sealed class TableAccess(MemoryData store, MemoryTable t) : IDataTable
    {
        public Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default) =>
            store.Step<IReadOnlyList<DataRow>>(() => t.Select(query, paged: true).Select(t.Row).ToList());

        public Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default) =>
            store.Step(() => t.Select(query, paged: true).Select(t.Row).FirstOrDefault());

        public Task<DataRow?> FindByAsync(string column, object? value, CancellationToken ct = default) =>
            FindAsync(DataQuery.Everything.Eq(column, value), ct);

        public Task<DataRow?> GetAsync(long id, CancellationToken ct = default) =>
            store.Step(() => t.Rows.TryGetValue(id, out var r) ? t.Row(r) : null);

        public Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default) =>
            store.Step(() => t.Insert(values));

        public Task<int> UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default) =>
            store.Step(() => t.Rows.TryGetValue(id, out var r) ? t.Update([r], values) : 0);

        public Task<int> UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default) =>
            store.Step(() => t.Update(t.Select(query, paged: true).ToList(), values));

        public Task<int> DeleteAsync(long id, CancellationToken ct = default) =>
            store.Step(() => t.Rows.Remove(id) ? 1 : 0);

        public Task<int> DeleteWhereAsync(DataQuery query, CancellationToken ct = default) =>
            store.Step(() =>
            {
                var gone = t.Select(query, paged: true).Select(r => (long)r["id"]!).ToList();
                foreach (var id in gone) t.Rows.Remove(id);
                return gone.Count;
            });

        public Task<long?> IncrementAsync(long id, string column, long delta, long? floor, CancellationToken ct = default) =>
            store.Step<long?>(() =>
            {
                if (!t.Rows.TryGetValue(id, out var r)) return null;
                var now = MemoryTable.AsLong(r.GetValueOrDefault(column)) + delta;
                if (floor is not null && now < floor) return null;
                r[column] = now;
                return now;
            });

        public Task<long> NextNumberAsync(string name, string nameColumn, string valueColumn, CancellationToken ct = default) =>
            store.Step(() =>
            {
                var r = t.Select(DataQuery.Everything.Eq(nameColumn, name), paged: false).FirstOrDefault();
                if (r is null)
                {
                    t.Insert(new Dictionary<string, object?> { [nameColumn] = name, [valueColumn] = 1L });
                    return 1L;
                }
                var next = MemoryTable.AsLong(r.GetValueOrDefault(valueColumn)) + 1;
                r[valueColumn] = next;
                return next;
            });

        public Task<long> CountAsync(DataQuery query, CancellationToken ct = default) =>
            store.Step(() => (long)t.Select(query, paged: false).Count());
    }
}

/// <summary>One table: rows by id, values normalised to the declared column kinds.</summary>
sealed class MemoryTable(TableSpec spec)
{
    public SortedDictionary<long, Dictionary<string, object?>> Rows { get; private set; } = new();
    long _nextId = 1;
    readonly Dictionary<string, ColumnSpec> _columns = spec.Columns.ToDictionary(c => c.Name);

    public Dictionary<long, Dictionary<string, object?>> Snapshot() =>
        Rows.ToDictionary(kv => kv.Key, kv => new Dictionary<string, object?>(kv.Value));

    public void Restore(Dictionary<long, Dictionary<string, object?>> rows) => Rows = new(rows);

    public DataRow Row(Dictionary<string, object?> r) => new((long)r["id"]!, new Dictionary<string, object?>(r));

    public long Insert(IReadOnlyDictionary<string, object?> values)
    {
        var id = _nextId++;
        var r = new Dictionary<string, object?> { ["id"] = id };
        foreach (var c in spec.Columns) r[c.Name] = Normal(c.Name, c.Default);
        foreach (var (k, v) in values) if (k != "id") r[k] = Normal(k, v);
        CheckUnique(r, null);
        Rows[id] = r;
        return id;
    }

    public int Update(IReadOnlyList<Dictionary<string, object?>> rows, IReadOnlyDictionary<string, object?> values)
    {
        foreach (var r in rows)
        {
            var next = new Dictionary<string, object?>(r);
            foreach (var (k, v) in values) if (k != "id") next[k] = Normal(k, v);
            CheckUnique(next, (long)r["id"]!);
        }
        foreach (var r in rows)
            foreach (var (k, v) in values) if (k != "id") r[k] = Normal(k, v);
        return rows.Count;
    }

    void CheckUnique(Dictionary<string, object?> r, long? self)
    {
        var sets = spec.Columns.Where(c => c.Unique).Select(c => (IReadOnlyList<string>)[c.Name])
            .Concat(spec.Indexes.Where(i => i.Unique).Select(i => i.Columns));
        foreach (var cols in sets)
        {
            if (cols.Any(c => Empty(r.GetValueOrDefault(c)))) continue;
            if (Rows.Values.Any(o => (long)o["id"]! != self && cols.All(c => Same(o.GetValueOrDefault(c), r.GetValueOrDefault(c)))))
                throw new InvalidOperationException($"Unique index on {spec.Name}({string.Join(",", cols)}) violated.");
        }
    }

    public IEnumerable<Dictionary<string, object?>> Select(DataQuery q, bool paged)
    {
        IEnumerable<Dictionary<string, object?>> rows = Rows.Values
            .Where(r => q.Filters.All(f => Holds(r, f)) && q.Groups.All(g => g.Any(f => Holds(r, f))));
        IOrderedEnumerable<Dictionary<string, object?>>? ordered = null;
        foreach (var o in q.Orders)
        {
            Func<Dictionary<string, object?>, object?> key = r => r.GetValueOrDefault(o.Column);
            ordered = ordered is null
                ? (o.Descending ? rows.OrderByDescending(key, Comparer) : rows.OrderBy(key, Comparer))
                : (o.Descending ? ordered.ThenByDescending(key, Comparer) : ordered.ThenBy(key, Comparer));
        }
        rows = ordered is null ? rows : ordered.ThenBy(r => (long)r["id"]!);
        rows = rows.ToList();
        if (!paged) return rows;
        if (q.Skip > 0) rows = rows.Skip(q.Skip);
        if (q.Take is int take) rows = rows.Take(take);
        return rows;
    }

    bool Holds(Dictionary<string, object?> r, DataFilter f)
    {
        var have = r.GetValueOrDefault(f.Column);
        switch (f.Op)
        {
            case DataOp.IsNull: return Empty(have);
            case DataOp.Contains:
                return AsText(have).Contains(AsText(f.Value), StringComparison.OrdinalIgnoreCase);
            case DataOp.In:
                return f.Value is IEnumerable items && f.Value is not string
                    && items.Cast<object?>().Any(v => Same(have, Normal(f.Column, v)));
            case DataOp.Eq: return Same(have, Normal(f.Column, f.Value));
            case DataOp.Ne: return !Same(have, Normal(f.Column, f.Value));
        }
        var want = Normal(f.Column, f.Value);
        if (have is null || want is null) return false;
        var c = Comparer.Compare(have, want);
        return f.Op switch
        {
            DataOp.Gt => c > 0,
            DataOp.Gte => c >= 0,
            DataOp.Lt => c < 0,
            DataOp.Lte => c <= 0,
            _ => false,
        };
    }

    static bool Empty(object? v) => v is null || v is string { Length: 0 };

    static bool Same(object? a, object? b)
    {
        if (Empty(a) && Empty(b)) return true;
        if (a is null || b is null) return false;
        return Comparer.Compare(a, b) == 0;
    }

    static readonly Comparer<object?> Comparer = Comparer<object?>.Create((a, b) =>
    {
        if (a is null) return b is null ? 0 : -1;
        if (b is null) return 1;
        if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.Ordinal);
        if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
        if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
        if (a is bool ba && b is bool bb) return ba.CompareTo(bb);
        return string.Compare(AsText(a), AsText(b), StringComparison.Ordinal);
    });

    static bool IsNumber(object v) => v is long or int or double or decimal or float or short or byte;

    static string AsText(object? v) => v switch
    {
        null => "",
        string s => s,
        DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    public static long AsLong(object? v) => v switch
    {
        null => 0,
        long l => l,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0,
        IConvertible c => c.ToInt64(CultureInfo.InvariantCulture),
        _ => 0,
    };

    /// <summary>A value as the column keeps it: text, long, bool, JSON text or a UTC time.</summary>
    object? Normal(string column, object? v)
    {
        if (v is JsonNode node) v = node.ToJsonString();
        if (!_columns.TryGetValue(column, out var c))
            return v switch { int i => (long)i, DateTimeOffset o => o.UtcDateTime, _ => v };
        if (v is null) return null;
        switch (c.Kind)
        {
            case ColumnKind.Int: return AsLong(v);
            case ColumnKind.Bool:
                return v switch
                {
                    bool b => b,
                    string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
                    _ => AsLong(v) != 0,
                };
            case ColumnKind.Timestamp:
                return v switch
                {
                    DateTime d => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc),
                    DateTimeOffset o => o.UtcDateTime,
                    string { Length: 0 } => null,
                    string s when DateTime.TryParse(s, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) => d,
                    _ => null,
                };
            default: return AsText(v);
        }
    }
}
