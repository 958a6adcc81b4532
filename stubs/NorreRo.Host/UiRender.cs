// Stands in for the NorreRo host: renders the plug-in's admin Ui node tree as plain HTML (forms post back to the page).
using System.Globalization;
using System.Net;
using System.Text;
using NorreRo.Plugin;

namespace NorreRo.Host;

public sealed class UiRender(string antiforgery)
{
    readonly StringBuilder _sb = new();
    int _tables, _actions;
    readonly StringBuilder _deferred = new();
    bool _inForm;

    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    public static string Html(UiNode? node, string antiforgery)
    {
        var r = new UiRender(antiforgery);
        r.Node(node);
        return r._sb.Append(r._deferred).ToString();
    }

    void All(IEnumerable<UiNode?> nodes, string? wrap = null)
    {
        foreach (var n in nodes)
        {
            if (n is null) continue;
            if (wrap is not null) _sb.Append('<').Append(wrap).Append('>');
            Node(n);
            if (wrap is not null) _sb.Append("</").Append(wrap.Split(' ')[0]).Append('>');
        }
    }

    void Help(string? help)
    {
        if (!string.IsNullOrEmpty(help)) _sb.Append("<br><small>").Append(E(help)).Append("</small>");
    }

    void Field(string label, Action input, string? help)
    {
        _sb.Append("<p><label>").Append(E(label));
        if (label.Length > 0) _sb.Append("<br>");
        input();
        _sb.Append("</label>");
        Help(help);
        _sb.Append("</p>");
    }

    void Node(UiNode? node)
    {
        switch (node)
        {
            case null: return;
            case UiStack s: _sb.Append("<div>"); All(s.Children, "div"); _sb.Append("</div>"); break;
            case UiInline s: _sb.Append("<div>"); foreach (var c in s.Children) { Node(c); _sb.Append(' '); } _sb.Append("</div>"); break;
            case UiGrid g:
                _sb.Append("<table><tr>"); All(g.Children, "td style=\"vertical-align:top\""); _sb.Append("</tr></table>"); break;
            case UiColumns c:
                _sb.Append("<table><tr><td style=\"vertical-align:top\">"); All(c.Left, "div");
                _sb.Append("</td><td style=\"vertical-align:top\">"); All(c.Right, "div"); _sb.Append("</td></tr></table>"); break;
            case UiCard c:
                _sb.Append("<fieldset>");
                if (c.Title is { Length: > 0 }) _sb.Append("<legend>").Append(E(c.Title)).Append("</legend>");
                All(c.Children, "div"); _sb.Append("</fieldset>"); break;
            case UiPageHead h:
                if (h.Back is { Length: > 0 }) _sb.Append("<p><a href=\"").Append(E(h.Back)).Append("\">&larr;</a></p>");
                if (h.Title.Length > 0) _sb.Append("<h2>").Append(E(h.Title)).Append("</h2>");
                if (h.Actions.Count > 0) { _sb.Append("<p>"); foreach (var a in h.Actions) { Node(a); _sb.Append(' '); } _sb.Append("</p>"); }
                break;
            case UiDialog d:
                _sb.Append("<dialog id=\"").Append(E(d.Id)).Append("\"><h3>").Append(E(d.Title)).Append("</h3>");
                All(d.Children, "div");
                _sb.Append("<form method=\"dialog\"><button>&times;</button></form></dialog>"); break;
            case UiSplit s:
                _sb.Append("<table><tr><td style=\"vertical-align:top\"><ul>");
                foreach (var n in s.Nav) Node(n);
                _sb.Append("</ul></td><td style=\"vertical-align:top\">"); All(s.Body, "div"); _sb.Append("</td></tr></table>"); break;
            case UiNavItem n:
                _sb.Append("<li>").Append(n.Active ? "<b>" : "").Append("<a href=\"").Append(E(n.Url)).Append("\">")
                    .Append(E(n.Label)).Append("</a>").Append(n.Active ? "</b>" : "").Append("</li>"); break;
            case UiTabs t:
                _sb.Append("<p>");
                foreach (var tab in t.Tabs) { Node(tab); _sb.Append(" | "); }
                _sb.Append("</p>"); break;
            case UiTab t:
                _sb.Append(t.Active ? "<b>" : "").Append("<a href=\"").Append(E(t.Url)).Append("\">").Append(E(t.Label))
                    .Append("</a>").Append(t.Active ? "</b>" : ""); break;

            case UiText t:
                var tag = t.Inline ? "span" : "p";
                _sb.Append('<').Append(tag).Append('>').Append(t.Strong ? "<b>" : "").Append(t.Muted ? "<small>" : "")
                    .Append(E(t.Text)).Append(t.Muted ? "</small>" : "").Append(t.Strong ? "</b>" : "").Append("</").Append(tag).Append('>'); break;
            case UiMuted m: _sb.Append("<p><small>").Append(E(m.Text)).Append("</small></p>"); break;
            case UiHeading h:
                var level = Math.Clamp(h.Level, 1, 6);
                _sb.Append("<h").Append(level).Append('>').Append(E(h.Text)).Append("</h").Append(level).Append('>'); break;
            case UiHtml h: _sb.Append(h.Html); break;
            case UiLink l:
                _sb.Append("<a href=\"").Append(E(l.Url)).Append('"').Append(l.NewTab ? " target=\"_blank\"" : "").Append('>')
                    .Append(E(l.Text)).Append("</a>"); break;
            case UiBadge b: _sb.Append("<mark title=\"").Append(b.Tone).Append("\">").Append(E(b.Text)).Append("</mark>"); break;
            case UiAlert a: _sb.Append("<p><b>[").Append(a.Tone).Append("]</b> ").Append(E(a.Text)).Append("</p>"); break;
            case UiEmpty e: _sb.Append("<p><i>").Append(E(e.Text)).Append("</i></p>"); break;
            case UiKeyValue kv:
                _sb.Append("<dl>");
                foreach (var (k, v) in kv.Pairs) _sb.Append("<dt>").Append(E(k)).Append("</dt><dd>").Append(E(v)).Append("</dd>");
                _sb.Append("</dl>"); break;
            case UiStat s:
                _sb.Append("<div><small>").Append(E(s.Label)).Append("</small><br><b>");
                if (s.Url is { Length: > 0 }) _sb.Append("<a href=\"").Append(E(s.Url)).Append("\">").Append(E(s.Value)).Append("</a>");
                else _sb.Append(E(s.Value));
                _sb.Append("</b>");
                if (s.Hint is { Length: > 0 }) _sb.Append("<br><small>").Append(E(s.Hint)).Append("</small>");
                _sb.Append("</div>"); break;
            case UiStats s:
                _sb.Append("<table><tr>"); All(s.Stats, "td style=\"vertical-align:top;padding-right:2em\""); _sb.Append("</tr></table>"); break;

            case UiButton b:
                _sb.Append("<a href=\"").Append(E(b.Url)).Append('"').Append(b.NewTab ? " target=\"_blank\"" : "")
                    .Append(">[").Append(E(b.Label)).Append("]</a>"); break;
            case UiSubmit s:
                if (s.Opens is { Length: > 0 })
                {
                    _sb.Append("<button type=\"button\" onclick=\"document.getElementById('").Append(E(s.Opens))
                        .Append("').showModal()\">").Append(E(s.Label)).Append("</button>");
                    break;
                }
                _sb.Append("<button type=\"submit\"");
                if (s.Name is { Length: > 0 }) _sb.Append(" name=\"").Append(E(s.Name)).Append("\" value=\"").Append(E(s.Value)).Append('"');
                if (s.Confirm is { Length: > 0 }) _sb.Append(" onclick=\"return confirm(this.dataset.confirm)\" data-confirm=\"").Append(E(s.Confirm)).Append('"');
                _sb.Append('>').Append(E(s.Label)).Append("</button>"); break;
            case UiAction a:
                // A small form of its own; inside another form it is written after it and the button points at it.
                var form = new StringBuilder("<form method=\"post\" style=\"display:inline\"");
                var formId = "a" + (++_actions);
                form.Append(" id=\"").Append(formId).Append('"');
                if (a.Confirm is { Length: > 0 }) form.Append(" onsubmit=\"return confirm(this.dataset.confirm)\" data-confirm=\"").Append(E(a.Confirm)).Append('"');
                form.Append('>').Append(antiforgery);
                foreach (var (k, v) in a.Values)
                    form.Append("<input type=\"hidden\" name=\"").Append(E(k)).Append("\" value=\"").Append(E(v)).Append("\">");
                if (_inForm)
                {
                    _deferred.Append(form).Append("</form>");
                    _sb.Append("<button type=\"submit\" form=\"").Append(formId).Append("\">").Append(E(a.Label)).Append("</button>");
                }
                else
                {
                    _sb.Append(form).Append("<button type=\"submit\">").Append(E(a.Label)).Append("</button></form>");
                }
                break;

            case UiForm f:
                var outer = _inForm;
                if (!outer)
                {
                    _sb.Append("<form method=\"post\"").Append(f.Upload ? " enctype=\"multipart/form-data\"" : "").Append('>').Append(antiforgery);
                    _inForm = true;
                }
                All(f.Children, "div");
                if (!outer) { _sb.Append("</form>"); _inForm = false; }
                break;
            case UiFormActions a: _sb.Append("<p>"); foreach (var c in a.Children) { Node(c); _sb.Append(' '); } _sb.Append("</p>"); break;
            case UiHidden h: Hidden(h.Name, h.Value); break;
            case UiInput i:
                Field(i.Label, () =>
                {
                    var type = i.Type switch { UiInputType.Number => "number", UiInputType.Date => "date", _ => "text" };
                    _sb.Append("<input type=\"").Append(type).Append("\" name=\"").Append(E(i.Name)).Append("\" value=\"").Append(E(i.Value)).Append('"');
                    if (i.Placeholder is { Length: > 0 }) _sb.Append(" placeholder=\"").Append(E(i.Placeholder)).Append('"');
                    if (i.Required) _sb.Append(" required");
                    if (i.Disabled) _sb.Append(" disabled");
                    if (i.MaxLength is int max) _sb.Append(" maxlength=\"").Append(max).Append('"');
                    if (i.Min is { Length: > 0 }) _sb.Append(" min=\"").Append(E(i.Min)).Append('"');
                    if (i.Step is { Length: > 0 }) _sb.Append(" step=\"").Append(E(i.Step)).Append('"');
                    else if (i.Type == UiInputType.Number) _sb.Append(" step=\"any\"");
                    _sb.Append(" size=\"40\">");
                }, i.Help);
                break;
            case UiTextArea t:
                Field(t.Label, () =>
                {
                    _sb.Append("<textarea name=\"").Append(E(t.Name)).Append("\" rows=\"").Append(Math.Max(2, t.Rows)).Append("\" cols=\"60\"");
                    if (t.Placeholder is { Length: > 0 }) _sb.Append(" placeholder=\"").Append(E(t.Placeholder)).Append('"');
                    _sb.Append('>').Append(E(t.Value)).Append("</textarea>");
                }, t.Help);
                break;
            case UiRichText r:
                Field(r.Label, () => _sb.Append("<textarea name=\"").Append(E(r.Name)).Append("\" rows=\"8\" cols=\"60\">")
                    .Append(E(r.Html)).Append("</textarea>"), r.Help ?? "HTML");
                break;
            case UiCheckbox c:
                _sb.Append("<p><label><input type=\"checkbox\" name=\"").Append(E(c.Name)).Append("\" value=\"1\"")
                    .Append(c.Checked ? " checked" : "").Append("> ").Append(E(c.Label)).Append("</label>");
                Help(c.Help);
                _sb.Append("</p>"); break;
            case UiSelect s:
                Field(s.Label, () =>
                {
                    _sb.Append("<select name=\"").Append(E(s.Name)).Append("\">");
                    foreach (var o in s.Options)
                        _sb.Append("<option value=\"").Append(E(o.Value)).Append('"').Append(o.Value == s.Value ? " selected" : "")
                            .Append('>').Append(E(o.Label)).Append("</option>");
                    _sb.Append("</select>");
                }, s.Help);
                break;
            case UiTags t:
                Field(t.Label, () => _sb.Append("<input type=\"text\" name=\"").Append(E(t.Name)).Append("\" value=\"").Append(E(t.Value)).Append("\" size=\"60\">"),
                    string.Join(" · ", new[] { t.Help, t.Suggestions.Count > 0 ? string.Join(", ", t.Suggestions) : null }.Where(x => !string.IsNullOrEmpty(x))));
                break;
            case UiImage i:
                Field(i.Label, () =>
                {
                    _sb.Append("<input type=\"text\" name=\"").Append(E(i.Name)).Append("\" value=\"").Append(E(i.Value)).Append("\" size=\"60\" placeholder=\"/media/…\">");
                    if (i.FocusName is { Length: > 0 })
                        _sb.Append(" <input type=\"text\" name=\"").Append(E(i.FocusName)).Append("\" value=\"").Append(E(i.Focus ?? i.FocusDefault))
                            .Append("\" size=\"10\" placeholder=\"50% 50%\">");
                }, i.Help);
                break;
            case UiMediaList m:
                Field(m.Label, () => _sb.Append("<textarea name=\"").Append(E(m.Name)).Append("\" rows=\"3\" cols=\"60\">").Append(E(m.Json)).Append("</textarea>"),
                    "[{\"url\":\"/media/…\"}]");
                break;
            case UiFile f:
                Field(f.Label, () =>
                {
                    _sb.Append("<input type=\"file\" name=\"").Append(E(f.Name)).Append('"');
                    if (f.Accept is { Length: > 0 }) _sb.Append(" accept=\"").Append(E(f.Accept)).Append('"');
                    _sb.Append('>');
                }, null);
                break;

            case UiTable t: Table(t); break;
            case UiListFilter f: ListFilter(f, null); break;
            case UiRowEditor r: RowEditor(r); break;
            case UiColumn c: _sb.Append(E(c.Label)); break;
            case UiTableRow row: foreach (var c in row.Cells) Cell(c); break;
            case UiRowColumn c: _sb.Append(E(c.Label)); break;
            case UiRowValue v: _sb.Append(E(string.Join(", ", v.Values))); break;
            default: _sb.Append("<div>").Append(E(node.ToString())).Append("</div>"); break;
        }
    }

    void Hidden(string name, string value) =>
        _sb.Append("<input type=\"hidden\" name=\"").Append(E(name)).Append("\" value=\"").Append(E(value)).Append("\">");

    void Cell(object? c)
    {
        switch (c)
        {
            case null: break;
            case UiNode n: Node(n); break;
            case IFormattable f: _sb.Append(E(f.ToString(null, CultureInfo.CurrentCulture))); break;
            default: _sb.Append(E(c.ToString())); break;
        }
    }

    void ListFilter(UiListFilter f, string? table)
    {
        _sb.Append("<p>").Append(E(f.Label)).Append(' ');
        foreach (var (value, label) in f.Options)
            _sb.Append("<button type=\"button\" onclick=\"nrFilter('").Append(table).Append("',null,'").Append(E(value)).Append("')\">")
                .Append(value == (f.Selected ?? "") ? "<b>" + E(label) + "</b>" : E(label)).Append("</button> ");
        _sb.Append("</p>");
    }

    void Table(UiTable t)
    {
        var id = "t" + (++_tables);
        if (t.Filter is not null) ListFilter(t.Filter, id);
        if (t.SearchPlaceholder is not null)
            _sb.Append("<p><input type=\"search\" placeholder=\"").Append(E(t.SearchPlaceholder))
                .Append("\" oninput=\"nrFilter('").Append(id).Append("',this.value,null)\"></p>");
        if (t.Rows.Count == 0 && t.EmptyText is { Length: > 0 })
        {
            _sb.Append("<p><i>").Append(E(t.EmptyText)).Append("</i></p>");
        }
        else
        {
            _sb.Append("<table border=\"1\" cellpadding=\"4\" id=\"").Append(id).Append("\"><thead><tr>");
            foreach (var c in t.Columns) _sb.Append("<th>").Append(E(c.Label)).Append("</th>");
            _sb.Append("</tr></thead><tbody>");
            foreach (var row in t.Rows)
            {
                _sb.Append("<tr data-search=\"").Append(E((row.Search ?? "").ToLowerInvariant())).Append("\" data-tags=\"").Append(E(row.Tags)).Append('"');
                // A filter chosen by the page's address (?status=paid) applies from the start.
                if (t.Filter?.Selected is { Length: > 0 } sel)
                    _sb.Append(" data-t=\"").Append(E(sel)).Append('"').Append((" " + row.Tags + " ").Contains(" " + sel + " ") ? "" : " style=\"display:none\"");
                _sb.Append('>');
                for (int i = 0; i < row.Cells.Count; i++)
                {
                    var col = i < t.Columns.Count ? t.Columns[i] : null;
                    var cell = col?.Header == true ? "th" : "td";
                    _sb.Append('<').Append(cell).Append(col?.Right == true ? " align=\"right\"" : "").Append('>');
                    Cell(row.Cells[i]);
                    _sb.Append("</").Append(cell).Append('>');
                }
                _sb.Append("</tr>");
            }
            _sb.Append("</tbody></table>");
        }
        All(t.Below, "div");
    }

    void RowEditor(UiRowEditor r)
    {
        // Posts Name.count and Name.{i}.{column}; the first value of a row is its id.
        int blank = r.MaxRows > 0 ? Math.Clamp(r.MaxRows - r.Rows.Count, 0, 3) : 3;
        int count = r.Rows.Count + blank;
        if (r.Label.Length > 0) _sb.Append("<p><b>").Append(E(r.Label)).Append("</b></p>");
        if (r.Rows.Count == 0 && r.EmptyText is { Length: > 0 }) _sb.Append("<p><i>").Append(E(r.EmptyText)).Append("</i></p>");
        Hidden(r.Name + ".count", count.ToString(CultureInfo.InvariantCulture));
        _sb.Append("<table border=\"1\" cellpadding=\"2\"><tr>");
        foreach (var c in r.Columns) _sb.Append("<th>").Append(E(c.Label)).Append("</th>");
        _sb.Append("</tr>");
        for (int i = 0; i < count; i++)
        {
            var values = i < r.Rows.Count ? r.Rows[i].Values : [];
            _sb.Append("<tr>");
            Hidden($"{r.Name}.{i}.id", values.Count > 0 ? values[0] ?? "" : "");
            for (int c = 0; c < r.Columns.Count; c++)
            {
                var col = r.Columns[c];
                var v = c + 1 < values.Count ? values[c + 1] ?? "" : "";
                _sb.Append("<td><input type=\"text\" name=\"").Append(E($"{r.Name}.{i}.{col.Name}")).Append("\" value=\"").Append(E(v)).Append('"');
                if (col.Placeholder is { Length: > 0 }) _sb.Append(" placeholder=\"").Append(E(col.Placeholder)).Append('"');
                _sb.Append("></td>");
            }
            _sb.Append("</tr>");
        }
        _sb.Append("</table><p><small>").Append(E(r.AddLabel)).Append(": ").Append(blank).Append(" blank rows</small></p>");
        Help(r.Help);
    }

    /// <summary>The little script the search boxes and list filters use.</summary>
    public const string Script = "<script>function nrFilter(id,q,tag){document.querySelectorAll(id?'#'+id+' tbody tr':'tbody tr').forEach(function(r){"
        + "if(q!==null)r.dataset.q=q.toLowerCase();if(tag!==null)r.dataset.t=tag;var okq=!r.dataset.q||r.dataset.search.indexOf(r.dataset.q)>=0||r.textContent.toLowerCase().indexOf(r.dataset.q)>=0;"
        + "var okt=!r.dataset.t||(' '+r.dataset.tags+' ').indexOf(' '+r.dataset.t+' ')>=0;r.style.display=okq&&okt?'':'none';});}</script>";
}
