// Stands in for the NorreRo host: its page editor and menu settings, plainly — the plug-in's blocks rendered with
// field values an operator enters, its menu elements, link targets, page roles and template parts, and a form that
// raises an event on the bus as another plug-in would.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Host;

public sealed partial class WebFront
{
    async Task AdminSiteAsync(Call c)
    {
        var ctx = Context(c, admin: true);
        var ct = c.Http.RequestAborted;
        var req = c.Request;
        var sb = new StringBuilder();
        if (req.IsPost && req.Action == "event")
        {
            JsonNode? payload;
            try { payload = JsonNode.Parse(req.F("payload").Trim() is { Length: > 0 } p ? p : "{}"); }
            catch (System.Text.Json.JsonException e) { payload = null; sb.Append(Err("JSON: " + e.Message)); }
            if (payload is not null && req.F("event").Trim() is { Length: > 0 } name)
            {
                await ctx.Events.EmitAsync(name, payload, ct);
                await WriteAsync(c, PluginResult.Redirect("/admin/site", $"Event {name} raised."), admin: true);
                return;
            }
        }

        // Blocks: a form per block with its fields; the chosen one is rendered below its form.
        sb.Append("<h2>Blocks</h2>");
        foreach (var block in R.Blocks.Values)
        {
            var spec = block.Spec;
            var mine = req.Q("block") == spec.Id;
            sb.Append("<fieldset><legend>").Append(E(ctx.T(spec.NameKey))).Append(" (").Append(E(spec.Id)).Append(")</legend><p><small>")
                .Append(E(ctx.T(spec.DescriptionKey))).Append("</small></p><form method=\"get\"><input type=\"hidden\" name=\"block\" value=\"")
                .Append(E(spec.Id)).Append("\">");
            var values = new Dictionary<string, string>();
            foreach (var f in spec.Fields)
            {
                var value = mine && req.QueryValues.TryGetValue("f_" + f.Id, out var v) ? v : f.Default ?? "";
                values[f.Id] = value;
                var options = f.Options?.ToList() ?? [];
                if (f.OptionsSource is { } source && R.OptionSources.TryGetValue(source, out var load)) options.AddRange(await load(ctx, ct));
                sb.Append("<p><label>").Append(E(ctx.T(f.LabelKey)));
                if (f.ShowWhenField is not null) sb.Append(" <small>(when ").Append(E(f.ShowWhenField)).Append(" = ").Append(E(f.ShowWhenValue)).Append(")</small>");
                sb.Append("<br>");
                if (f.Kind == FieldKind.Text || options.Count == 0)
                    sb.Append("<input name=\"f_").Append(E(f.Id)).Append("\" value=\"").Append(E(value)).Append("\" size=\"40\">");
                else
                {
                    var multi = f.Kind is FieldKind.Multi or FieldKind.ProductList;
                    var chosen = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    sb.Append("<select name=\"f_").Append(E(f.Id)).Append('"').Append(multi ? " multiple size=\"5\"" : "").Append('>');
                    if (!multi) sb.Append("<option value=\"\"></option>");
                    foreach (var o in options)
                        sb.Append("<option value=\"").Append(E(o.Value)).Append('"').Append(chosen.Contains(o.Value) ? " selected" : "").Append('>')
                            .Append(E(ctx.T(o.Label))).Append("</option>");
                    sb.Append("</select>");
                }
                sb.Append("</label>");
                if (f.Help is { Length: > 0 }) sb.Append("<br><small>").Append(E(ctx.T(f.Help))).Append("</small>");
                sb.Append("</p>");
            }
            sb.Append("<p><button>Render</button></p></form>");
            if (mine)
            {
                var result = await block.Render(ctx.ForBlock(new BlockData(values), PageScope.Empty), ct);
                sb.Append("<div style=\"border:1px dashed gray\">").Append(result.Body).Append("</div>");
            }
            sb.Append("</fieldset>");
        }

        sb.Append("<h2>Menu elements</h2><table border=\"1\" cellpadding=\"4\"><tr><th>Element</th><th>Default menu</th><th>Shows</th></tr>");
        foreach (var m in R.MenuElements)
        {
            var entry = await m.Render(ctx, ct);
            sb.Append("<tr><td>").Append(E(ctx.T(m.Spec.LabelKey))).Append(" (").Append(E(m.Spec.Id)).Append(")</td><td>").Append(E(m.Spec.DefaultMenu ?? "—"))
                .Append("</td><td>").Append(entry is null ? "<i>nothing</i>" : Entry(entry)).Append("</td></tr>");
        }
        sb.Append("</table><h2>Link targets</h2>");
        foreach (var g in R.LinkTargetGroups)
        {
            sb.Append("<p><b>").Append(E(ctx.T(g.LabelKey))).Append("</b></p><ul>");
            foreach (var t in await g.Targets(ctx, ct))
                sb.Append("<li><a href=\"").Append(E(t.Url)).Append("\">").Append(E(t.Label)).Append("</a> <small>").Append(E(t.Url)).Append("</small></li>");
            sb.Append("</ul>");
        }

        sb.Append("<h2>Page roles</h2><table border=\"1\" cellpadding=\"4\"><tr><th>Role</th><th>Preview</th><th>Values</th></tr>");
        foreach (var role in R.PageRoles.Values)
        {
            var preview = role.Preview is null ? null : await role.Preview(ctx, ct);
            sb.Append("<tr><td>").Append(E(ctx.T(role.NameKey))).Append("<br><small>").Append(E(role.Description is null ? "" : ctx.T(role.Description)))
                .Append("</small></td><td>").Append(preview is null ? "—" : $"<a href=\"{E(preview)}\">{E(preview)}</a>").Append("</td><td><small>")
                .Append(E(string.Join(", ", role.Variables.Select(v => role.Role + "." + v.Name + (v.Html ? " (html)" : ""))))).Append("</small></td></tr>");
        }
        sb.Append("</table><h2>Template parts</h2>");
        foreach (var part in R.Parts.Values)
            sb.Append("<details><summary>").Append(E(ctx.T(part.LabelKey))).Append(" (").Append(E(part.Name)).Append(")</summary><pre>")
                .Append(E(part.DefaultTemplate)).Append("</pre><small>").Append(E(string.Join(", ", part.Placeholders.Select(p => p.Name)))).Append("</small></details>");

        sb.Append("<h2>Raise an event</h2><p><small>As another plug-in would (e.g. shop.payment.paid with {\"order\":\"1000\"}). Handled: ")
            .Append(E(string.Join(", ", R.Listeners.Keys.Concat(R.Answerers.Keys).Distinct()))).Append("</small></p><form method=\"post\">").Append(ctx.Antiforgery)
            .Append("<input type=\"hidden\" name=\"action\" value=\"event\"><p><label>Event<br><input name=\"event\" size=\"40\"></label></p>")
            .Append("<p><label>Payload (JSON)<br><textarea name=\"payload\" rows=\"3\" cols=\"60\">{}</textarea></label></p><p><button>Raise</button></p></form>");
        await AdminShellAsync(c, "Pages and blocks", sb.ToString(), null, 200);
    }
}
