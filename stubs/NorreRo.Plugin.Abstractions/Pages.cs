// Stand-in for the NorreRo host's plug-in SDK: page blocks and their fields, page roles with their seeds, template parts, menu elements and link targets.
namespace NorreRo.Plugin;

/// <summary>A block editors can place on pages. Category groups it in the picker; IconSvg is the inner markup of a 24x24 icon.</summary>
public sealed record BlockSpec(string Id, string NameKey, string DescriptionKey)
{
    public string? Category { get; init; }
    public string? IconSvg { get; init; }
    public IReadOnlyList<FieldSpec> Fields { get; init; } = Array.Empty<FieldSpec>();
}

/// <summary>The input a block field gets.</summary>
public enum FieldKind
{
    Text,
    Select,
    /// <summary>Several of the options (values stored comma separated).</summary>
    Multi,
    /// <summary>An ordered pick of products from the options source (ids comma separated).</summary>
    ProductList,
}

/// <summary>A field of a block. Options are fixed choices, OptionsSource names a registered source instead;
/// the field shows only while ShowWhenField has ShowWhenValue.</summary>
public sealed record FieldSpec(string Id, string LabelKey, FieldKind Kind = FieldKind.Text)
{
    public string? Default { get; init; }
    public string? Help { get; init; }
    public IReadOnlyList<FieldOption>? Options { get; init; }
    public string? OptionsSource { get; init; }
    public string? ShowWhenField { get; init; }
    public string? ShowWhenValue { get; init; }
}

/// <summary>A choice: stored value and label (a string key or plain text).</summary>
public sealed record FieldOption(string Value, string Label);

/// <summary>A page role: a page the operator lays out in the host's page editor and the plug-in fills with values.</summary>
public sealed record PageRoleSpec(string Role, string NameKey)
{
    public string? Description { get; init; }
    /// <summary>The values the plug-in puts into the page's scope (for placeholders and slots).</summary>
    public IReadOnlyList<PageVariable> Variables { get; init; } = Array.Empty<PageVariable>();
    /// <summary>The block tree a new page for the role starts with.</summary>
    public Func<PageSeedContext, IReadOnlyList<PageBlockSeed>>? Layout { get; init; }
    /// <summary>A URL the editor previews the page at; null when there is none yet.</summary>
    public Func<IPluginContext, CancellationToken, Task<string?>>? Preview { get; init; }
    /// <summary>Sample values the editor renders the page with.</summary>
    public Func<IPluginContext, CancellationToken, Task<PageScope>>? Scope { get; init; }
}

/// <summary>A value of a page role; Html marks values that hold markup.</summary>
public sealed record PageVariable(string Name, string LabelKey)
{
    public bool Html { get; init; }
}

/// <summary>One block of a seed tree: block type, its field values (key "_showIf" names a scope value that must be
/// non-empty for the block to show) and its children.</summary>
public sealed record PageBlockSeed(string Type)
{
    public IReadOnlyDictionary<string, string> Data { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<PageBlockSeed> Children { get; init; } = Array.Empty<PageBlockSeed>();
}

/// <summary>What the host knows when it seeds a new page for a role.</summary>
public sealed record PageSeedContext(string Role, string Locale);

/// <summary>An operator-editable template part with its default template ({{name}} placeholders).</summary>
public sealed record TemplatePartSpec(string Name, string LabelKey, string DefaultTemplate)
{
    public string? Help { get; init; }
    public IReadOnlyList<TemplatePlaceholder> Placeholders { get; init; } = Array.Empty<TemplatePlaceholder>();
}

/// <summary>A placeholder of a template part; Html ones are inserted as they are, the others HTML-encoded.</summary>
public sealed record TemplatePlaceholder(string Name, string LabelKey, bool Html = false);

/// <summary>An element operators can place into a menu ("toolbar", "header" or "footer" by default).</summary>
public sealed record MenuElementSpec(string Id, string LabelKey)
{
    public string? Help { get; init; }
    public string? Icon { get; init; }
    public string? DefaultMenu { get; init; }
}

/// <summary>What a menu element shows: a link, or Html in its place, with optional icon, badge and sub entries.</summary>
public sealed record MenuEntry(string Label, string Url)
{
    public string? Icon { get; init; }
    public string? Badge { get; init; }
    public string? Html { get; init; }
    public IReadOnlyList<MenuEntry> Children { get; init; } = Array.Empty<MenuEntry>();
}

/// <summary>A link target offered in the host's link pickers.</summary>
public sealed record LinkTarget(string Label, string Url);
