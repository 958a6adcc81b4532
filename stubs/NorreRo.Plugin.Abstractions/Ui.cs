// Stand-in for the NorreRo host's plug-in SDK: the admin UI tree. Plain node records built by the Ui factories;
// the host's admin shell renders them (forms post back to the same admin page).
namespace NorreRo.Plugin;

/// <summary>Colour/emphasis of badges, alerts, stats and notes. Warn, Red and Green are other names of Warning, Danger and Success.</summary>
public enum UiTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Danger,
    Urgent,
    Muted,
    Accent,
    Amber,
    Primary,
    Warn = Warning,
    Red = Danger,
    Green = Success,
}

public enum UiButtonKind
{
    Primary,
    Secondary,
    Ghost,
    Danger,
    Subtle,
}

public enum UiInputType
{
    Text,
    Number,
    Date,
}

/// <summary>The editor of a row editor column.</summary>
public enum UiRowCell
{
    Text,
    Number,
    /// <summary>A media library picker.</summary>
    Image,
}

/// <summary>A node of the admin UI tree.</summary>
public abstract record UiNode;

// ---------------------------------------------------------------- layout

/// <summary>Children one below the other.</summary>
public sealed record UiStack(IReadOnlyList<UiNode?> Children) : UiNode;
/// <summary>Children side by side, wrapping.</summary>
public sealed record UiInline(IReadOnlyList<UiNode?> Children) : UiNode;
/// <summary>A grid whose cells are at least MinWidth pixels wide.</summary>
public sealed record UiGrid(int MinWidth, IReadOnlyList<UiNode?> Children) : UiNode;
/// <summary>Two columns side by side (stacked on phones).</summary>
public sealed record UiColumns(IReadOnlyList<UiNode?> Left, IReadOnlyList<UiNode?> Right) : UiNode;
/// <summary>A card with an optional title.</summary>
public sealed record UiCard(string? Title, IReadOnlyList<UiNode?> Children) : UiNode;
/// <summary>The head of a page: optional back link, title and action buttons.</summary>
public sealed record UiPageHead(string? Back, string Title, IReadOnlyList<UiNode?> Actions) : UiNode;
/// <summary>A dialog, opened by a Submit whose Opens names its Id.</summary>
public sealed record UiDialog(string Id, string Title, IReadOnlyList<UiNode?> Children) : UiNode;
/// <summary>A side navigation next to a body.</summary>
public sealed record UiSplit(IReadOnlyList<UiNavItem> Nav, IReadOnlyList<UiNode?> Body) : UiNode;
public sealed record UiNavItem(string Label, string Url, string? Icon, bool Active) : UiNode;
public sealed record UiTabs(IReadOnlyList<UiTab> Tabs) : UiNode;
public sealed record UiTab(string Label, string Url, bool Active) : UiNode;

// ---------------------------------------------------------------- text

public sealed record UiText(string Text) : UiNode
{
    public bool Inline { get; init; }
    public bool Muted { get; init; }
    public bool Strong { get; init; }
}
public sealed record UiMuted(string Text) : UiNode;
public sealed record UiHeading(string Text, int Level) : UiNode;
/// <summary>Trusted HTML from the plug-in, inserted as it is.</summary>
public sealed record UiHtml(string Html) : UiNode;
public sealed record UiLink(string Text, string Url, bool NewTab) : UiNode;
public sealed record UiBadge(string Text, UiTone Tone) : UiNode;
public sealed record UiAlert(string Text, UiTone Tone) : UiNode;
/// <summary>An empty-state message.</summary>
public sealed record UiEmpty(string Text) : UiNode;
/// <summary>Label/value lines.</summary>
public sealed record UiKeyValue(IReadOnlyList<(string Key, string Value)> Pairs) : UiNode;
/// <summary>A key figure: label, value, hint, tone and an optional link.</summary>
public sealed record UiStat(string Label, string Value, string? Hint, UiTone Tone, string? Url) : UiNode;
public sealed record UiStats(IReadOnlyList<UiStat> Stats) : UiNode;

// ---------------------------------------------------------------- buttons

/// <summary>A link styled as a button.</summary>
public sealed record UiButton(string Label, string Url, UiButtonKind Kind, string? Icon) : UiNode
{
    /// <summary>Smaller button (Compact, narrow and small all set it).</summary>
    public bool Compact { get; init; }
    public bool Outline { get; init; }
    public bool IconOnly { get; init; }
    public bool NewTab { get; init; }
}

/// <summary>A submit button of the surrounding form; Name/Value are posted with it, Confirm asks first,
/// Opens opens the dialog with that id instead of submitting.</summary>
public sealed record UiSubmit(string Label, UiButtonKind Kind, string? Name, string? Value, string? Confirm, string? Icon, bool Compact) : UiNode
{
    public string? Opens { get; init; }
}

/// <summary>A button that posts its own small form to the current page: the values (e.g. action and id), after Confirm
/// if set. Shown as an icon button unless WithLabel.</summary>
public sealed record UiAction(string Label, IReadOnlyDictionary<string, string> Values, UiButtonKind Kind, string? Confirm, string? Icon) : UiNode
{
    public bool WithLabel { get; init; }
}

// ---------------------------------------------------------------- forms

/// <summary>A form posting to the current page (with the host's antiforgery field). Upload makes it multipart.</summary>
public sealed record UiForm(IReadOnlyList<UiNode?> Children) : UiNode
{
    public bool Narrow { get; init; }
    public bool Upload { get; init; }
}
public sealed record UiFormActions(IReadOnlyList<UiNode?> Children) : UiNode;
public sealed record UiHidden(string Name, string Value) : UiNode;

public sealed record UiInput(string Name, string Label, string Value, UiInputType Type) : UiNode
{
    public string? Help { get; init; }
    public string? Placeholder { get; init; }
    public bool Required { get; init; }
    public bool Disabled { get; init; }
    public int? MaxLength { get; init; }
    public string? Min { get; init; }
    public string? Step { get; init; }
}

public sealed record UiTextArea(string Name, string Label, string Value, int Rows) : UiNode
{
    public string? Help { get; init; }
    public string? Placeholder { get; init; }
}

/// <summary>A rich text (HTML) editor.</summary>
public sealed record UiRichText(string Name, string Label, string Html) : UiNode
{
    public string? Help { get; init; }
}

/// <summary>A checkbox posting "1" when ticked (absent otherwise).</summary>
public sealed record UiCheckbox(string Name, string Label, bool Checked) : UiNode
{
    public string? Help { get; init; }
}

public sealed record UiOption(string Value, string Label);

public sealed record UiSelect(string Name, string Label, string Value, IReadOnlyList<UiOption> Options) : UiNode
{
    public string? Help { get; init; }
}

/// <summary>A tag input with suggestions, posting the tags comma separated under Name.</summary>
public sealed record UiTags(string Name, string Label, string Value, IReadOnlyList<string> Suggestions) : UiNode
{
    public string? Help { get; init; }
}

/// <summary>A media library picker for one image URL; FocusName (when set) posts the focus point ("x% y%") under that name.</summary>
public sealed record UiImage(string Name, string Label, string Value) : UiNode
{
    public string? Help { get; init; }
    public string? FocusName { get; init; }
    public string? Focus { get; init; }
    public string? FocusDefault { get; init; }
}

/// <summary>A media list editor posting a JSON array of {"url", "alt"} objects under Name.</summary>
public sealed record UiMediaList(string Name, string Label, string Json) : UiNode;

public sealed record UiFile(string Name, string Label, string? Accept) : UiNode;

// ---------------------------------------------------------------- tables

/// <summary>A table column. Right (also set by numeric and alignRight) aligns right; Shrink (also end) keeps it narrow;
/// Header makes its cells row headers; Phone false hides it on small screens.</summary>
public sealed record UiColumn(string Label, bool Right, bool Shrink, bool Header) : UiNode
{
    public bool Phone { get; init; } = true;
}

/// <summary>A table row; cells are nodes, text or other values (shown as text), null for empty.
/// Search is the text the table's filter matches, Tags the words a list filter matches.</summary>
public sealed record UiTableRow(IReadOnlyList<object?> Cells, string? Search) : UiNode
{
    public string? Tags { get; init; }
}

/// <summary>Filter buttons above a table: each option's value is matched against the rows' Tags ("" shows all).</summary>
public sealed record UiListFilter(string Label, IReadOnlyList<(string Value, string Label)> Options) : UiNode
{
    public string? Selected { get; init; }
}

/// <summary>A table; Filter (a search placeholder) shows a search box, PageSize pages in the browser (0 = all).</summary>
public sealed record UiTable(IReadOnlyList<UiColumn> Columns, IReadOnlyList<UiTableRow> Rows, string? SearchPlaceholder, int PageSize, string? EmptyText) : UiNode
{
    public UiListFilter? Filter { get; init; }
    /// <summary>Nodes below the table.</summary>
    public IReadOnlyList<UiNode?> Below { get; init; } = Array.Empty<UiNode?>();
}

/// <summary>A column of a row editor.</summary>
public sealed record UiRowColumn(string Name, string Label, UiRowCell Cell, string? Placeholder, string? Width) : UiNode;

/// <summary>The values of one row of a row editor: the row id first (posted as a hidden "id" cell, "" for a new row),
/// then one value per column in column order.</summary>
public sealed record UiRowValue(IReadOnlyList<string?> Values) : UiNode;

/// <summary>Editable rows (add, remove, reorder, at most MaxRows when set). Posts "{Name}.count" and, per row i from 0,
/// "{Name}.{i}.id" and "{Name}.{i}.{column name}".</summary>
public sealed record UiRowEditor(string Name, string Label, IReadOnlyList<UiRowColumn> Columns, IReadOnlyList<UiRowValue> Rows, string AddLabel) : UiNode
{
    public string? EmptyText { get; init; }
    public string? Help { get; init; }
    public int MaxRows { get; init; }
}

/// <summary>Factories of the admin UI nodes.</summary>
public static class Ui
{
    public static UiStack Stack(params IEnumerable<UiNode?> children) => new(children.ToList());
    public static UiInline Inline(params IEnumerable<UiNode?> children) => new(children.ToList());
    public static UiGrid Grid(int minWidth, params IEnumerable<UiNode?> children) => new(minWidth, children.ToList());
    public static UiColumns Columns(IEnumerable<UiNode?> left, IEnumerable<UiNode?> right) => new(left.ToList(), right.ToList());
    public static UiCard Card(string? title, params IEnumerable<UiNode?> children) => new(title, children.ToList());
    public static UiCard Card(params IEnumerable<UiNode?> children) => new(null, children.ToList());
    public static UiPageHead PageHead(string? back = null, string title = "", params IEnumerable<UiNode?> actions) =>
        new(back, title, actions.ToList());
    public static UiDialog Dialog(string id, string title, params IEnumerable<UiNode?> children) => new(id, title, children.ToList());
    public static UiSplit Split(IEnumerable<UiNavItem> nav, params IEnumerable<UiNode?> body) => new(nav.ToList(), body.ToList());
    public static UiNavItem NavItem(string label, string url, string? icon, bool active) => new(label, url, icon, active);
    public static UiTabs Tabs(params IEnumerable<UiTab> tabs) => new(tabs.ToList());
    public static UiTab Tab(string label, string url, bool active) => new(label, url, active);

    public static UiText Text(string text) => new(text);
    public static UiMuted Muted(string text) => new(text);
    public static UiHeading Heading(string text, int level = 2) => new(text, level);
    public static UiHtml Html(string html) => new(html);
    public static UiLink Link(string text, string url, bool newTab = false) => new(text, url, newTab);
    public static UiBadge Badge(string text, UiTone tone = UiTone.Neutral) => new(text, tone);
    public static UiAlert Alert(string text, UiTone tone = UiTone.Info) => new(text, tone);
    public static UiEmpty Empty(string text) => new(text);
    public static UiKeyValue KeyValue(params IEnumerable<(string Key, string Value)> pairs) => new(pairs.ToList());
    public static UiStat Stat(string label, string value, string? hint = null, UiTone tone = UiTone.Neutral, string? url = null) =>
        new(label, value, hint, tone, url);
    public static UiStats Stats(params IEnumerable<UiStat> stats) => new(stats.ToList());

    /// <summary>A link button. Compact, narrow and small are the same (a smaller button).</summary>
    public static UiButton Button(string label, string url, UiButtonKind kind = UiButtonKind.Secondary, string? icon = null,
        bool Compact = false, bool narrow = false, bool small = false, bool outline = false) =>
        new(label, url, kind, icon) { Compact = Compact || narrow || small, Outline = outline };

    public static UiSubmit Submit(string label, UiButtonKind kind = UiButtonKind.Primary, string? name = null, string? value = null,
        string? confirm = null, string? icon = null, bool compact = false) =>
        new(label, kind, name, value, confirm, icon, compact);

    /// <summary>Posts action (and id, when set) to the current page.</summary>
    public static UiAction Action(string label, string action, string? id, UiButtonKind kind = UiButtonKind.Secondary,
        string? confirm = null, string? icon = null)
    {
        var values = new Dictionary<string, string> { ["action"] = action };
        if (id is not null) values["id"] = id;
        return new(label, values, kind, confirm, icon);
    }

    /// <summary>Posts these values to the current page.</summary>
    public static UiAction Action(string label, IReadOnlyDictionary<string, string> values, UiButtonKind kind = UiButtonKind.Secondary,
        string? confirm = null, string? icon = null) =>
        new(label, values, kind, confirm, icon);

    public static UiForm Form(params IEnumerable<UiNode?> children) => new(children.ToList());
    public static UiFormActions FormActions(params IEnumerable<UiNode?> children) => new(children.ToList());
    public static UiHidden Hidden(string name, string value) => new(name, value);
    public static UiInput Input(string name, string label, string? value, UiInputType type = UiInputType.Text) =>
        new(name, label, value ?? "", type);
    public static UiTextArea TextArea(string name, string label, string? value, int rows = 3) => new(name, label, value ?? "", rows);
    public static UiRichText RichText(string name, string label, string? html) => new(name, label, html ?? "");
    public static UiCheckbox Checkbox(string name, string label, bool isChecked) => new(name, label, isChecked);
    public static UiOption Option(string value, string label) => new(value, label);
    public static UiSelect Select(string name, string label, string? value, params IEnumerable<UiOption> options) =>
        new(name, label, value ?? "", options.ToList());
    public static UiTags Tags(string name, string label, string? value, IEnumerable<string>? suggestions = null) =>
        new(name, label, value ?? "", suggestions?.ToList() ?? new List<string>());
    public static UiImage Image(string name, string label, string? value) => new(name, label, value ?? "");
    public static UiMediaList MediaList(string name, string label, string? json) => new(name, label, json ?? "[]");
    public static UiFile File(string name, string label, string? accept = null) => new(name, label, accept);

    /// <summary>A table column; right, numeric and alignRight align right, shrink and end keep it narrow.</summary>
    public static UiColumn Column(string label, bool right = false, bool shrink = false, bool header = false,
        bool numeric = false, bool alignRight = false, bool end = false) =>
        new(label, right || numeric || alignRight, shrink || end, header);

    public static UiTableRow Row(params IEnumerable<object?> cells) => new(cells.ToList(), null);
    /// <summary>A row whose search text is given.</summary>
    public static UiTableRow RowFor(string search, params IEnumerable<object?> cells) => new(cells.ToList(), search);

    public static UiListFilter ListFilter(string label, params IEnumerable<(string Value, string Label)> options) =>
        new(label, options.ToList());

    /// <summary>A table; filter is the search box placeholder (null for none), empty (or emptyText) the text without rows.</summary>
    public static UiTable Table(IEnumerable<UiColumn> columns, IEnumerable<UiTableRow> rows, string? filter = null,
        int pageSize = 0, string? empty = null, string? emptyText = null) =>
        new(columns.ToList(), rows.ToList(), filter, pageSize, empty ?? emptyText);

    /// <summary>A table whose columns are given one by one (up to six).</summary>
    public static UiTable Table(UiColumn c1, UiColumn? c2 = null, UiColumn? c3 = null, UiColumn? c4 = null,
        UiColumn? c5 = null, UiColumn? c6 = null, IEnumerable<UiTableRow>? rows = null, string? searchPlaceholder = null,
        int pageSize = 0, string? empty = null) =>
        new(new[] { c1, c2, c3, c4, c5, c6 }.OfType<UiColumn>().ToList(), rows?.ToList() ?? new List<UiTableRow>(),
            searchPlaceholder, pageSize, empty);

    public static UiRowColumn RowColumn(string name, string label, UiRowCell cell = UiRowCell.Text, string? placeholder = null,
        string? width = null) =>
        new(name, label, cell, placeholder, width);
    public static UiRowValue RowValue(params IEnumerable<string?> values) => new(values.ToList());
    public static UiRowEditor RowEditor(string name, string label, IEnumerable<UiRowColumn> columns, IEnumerable<UiRowValue> rows,
        string addLabel) =>
        new(name, label, columns.ToList(), rows.ToList(), addLabel);
}
