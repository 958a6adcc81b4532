// Stand-in for the NorreRo host's plug-in SDK: settings, mail, members, events and files, the host services a plug-in calls.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

// ---------------------------------------------------------------- settings

/// <summary>Setting declarations; the host implements it and offers the settings on the plug-in's settings page (admin "_settings").</summary>
public interface ISettingsBuilder
{
    void Add(SettingSpec spec);
}

/// <summary>The kind of input a setting gets.</summary>
public enum SettingKind
{
    Boolean,
    Text,
    Password,
    Number,
    Multiline,
    Choice,
    MultiChoice,
    /// <summary>A media library URL.</summary>
    Media,
    Color,
}

/// <summary>One setting: key, label string key and kind; Group starts a new group (a label key), Help is a string key.</summary>
public sealed record SettingSpec(string Key, string LabelKey, SettingKind Kind)
{
    /// <summary>The value until the operator sets one (as text; booleans "1"/"0").</summary>
    public string? Default { get; init; }
    public string? Group { get; init; }
    public string? Help { get; init; }
    public long? Min { get; init; }
    public long? Max { get; init; }
    /// <summary>Choices of Choice and MultiChoice settings (MultiChoice stores the values comma separated).</summary>
    public IReadOnlyList<FieldOption>? Options { get; init; }
}

/// <summary>The stored setting values of the plug-in; the host implements it (falling back to SettingSpec.Default).</summary>
public interface IPluginSettings
{
    /// <summary>The value, "" when neither stored nor defaulted.</summary>
    string Get(string key);
    /// <summary>True for "1", "true" and "on".</summary>
    bool GetBool(string key);
    /// <summary>The value as a whole number, or fallback when empty or not a number.</summary>
    long GetInt(string key, long fallback);
}

// ---------------------------------------------------------------- mail

/// <summary>Sends mails from registered templates; the host implements it.</summary>
public interface IPluginMail
{
    /// <summary>Renders the template (the operator's edited version, else the spec's subject and body): {{name}} takes
    /// values[name], {{#list}}…{{/list}} repeats once per row of lists[list] with that row's values. Sends to every
    /// recipient (replyTo sets Reply-To). Never throws for delivery problems: the result says what went wrong.</summary>
    Task<MailResult> SendAsync(string templateKey, IReadOnlyList<string> recipients,
        IReadOnlyDictionary<string, string> values,
        IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>>? lists = null,
        string? replyTo = null, CancellationToken ct = default);
}

/// <summary>The outcome of a send.</summary>
public sealed record MailResult(bool Ok, string? Error)
{
    public static MailResult Sent() => new(true, null);
    public static MailResult Failed(string error) => new(false, error);
}

/// <summary>A mail template with its default subject and body (plain text with {{placeholders}}).</summary>
public sealed record MailTemplateSpec(string Key, string Name, string Description, string Subject, string Body)
{
    public IReadOnlyList<MailPlaceholder> Placeholders { get; init; } = Array.Empty<MailPlaceholder>();
    public IReadOnlyList<MailLoop> Loops { get; init; } = Array.Empty<MailLoop>();
}

/// <summary>A placeholder the template editor lists.</summary>
public sealed record MailPlaceholder(string Name, string Description);

/// <summary>A repeated section ({{#name}}…{{/name}}) and the placeholders of one row.</summary>
public sealed record MailLoop(string Name, string Description, IReadOnlyList<MailPlaceholder> Placeholders);

// ---------------------------------------------------------------- members

/// <summary>The site's member accounts; the host implements it.</summary>
public interface IPluginMembers
{
    /// <summary>The account with this id, null when none.</summary>
    Task<MemberAccount?> FindAsync(long id, CancellationToken ct = default);
    /// <summary>Creates an account (EmailTaken when the address has one, Invalid for a bad address or password).</summary>
    Task<MemberCreateResult> CreateAsync(string email, string password, string displayName, CancellationToken ct = default);
    /// <summary>Signs the account in for the current visitor (session cookie; persistent keeps it beyond the session).</summary>
    Task SignInAsync(MemberAccount account, bool persistent, CancellationToken ct = default);
    /// <summary>Signs the current visitor out.</summary>
    Task SignOutAsync(CancellationToken ct = default);
    /// <summary>Deletes the account (and raises host.member.erase for every plug-in).</summary>
    Task DeleteAsync(long id, CancellationToken ct = default);
    /// <summary>Changes the password when current matches; false otherwise.</summary>
    Task<bool> ChangePasswordAsync(long id, string currentPassword, string newPassword, CancellationToken ct = default);
}

/// <summary>A member account.</summary>
public sealed record MemberAccount(long Id, string Email, string DisplayName, DateTime CreatedUtc, bool EmailConfirmed, bool IsActive);

public enum MemberCreateStatus
{
    Success,
    EmailTaken,
    InvalidEmail,
    InvalidPassword,
    Failed,
}

/// <summary>The outcome of creating an account; Account is set on Success.</summary>
public sealed record MemberCreateResult(MemberCreateStatus Status, MemberAccount? Account);

// ---------------------------------------------------------------- events and files

/// <summary>Events between the host and plug-ins; the host implements it and calls the handlers registered with IPluginBuilder.On.</summary>
public interface IPluginEvents
{
    /// <summary>Hands the payload to every handler of the event (fire and forget for the caller).</summary>
    Task EmitAsync(string name, JsonNode payload, CancellationToken ct = default);
    /// <summary>Asks every answering handler of the event and returns their answers (nulls included or left out).</summary>
    Task<IEnumerable<JsonNode?>> CollectAsync(string name, JsonNode payload, CancellationToken ct = default);
}

/// <summary>The plug-in's private file storage; the host implements it (keys are plain names, no folders).</summary>
public interface IPluginFiles
{
    /// <summary>Stores the stream under key, replacing what was there.</summary>
    Task SaveAsync(string key, Stream content, CancellationToken ct = default);
    /// <summary>Opens a stored file for reading, null when there is none; the caller disposes it.</summary>
    Task<Stream?> OpenAsync(string key, CancellationToken ct = default);
    /// <summary>Deletes a stored file; a missing one is no error.</summary>
    Task DeleteAsync(string key, CancellationToken ct = default);
}
