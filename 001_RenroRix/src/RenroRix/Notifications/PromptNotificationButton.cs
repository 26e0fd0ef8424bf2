/*
 * Describes prompt notification buttons as an immutable record with init-only properties, so
 * variants can be made with with expressions. The factories fix the conventions. Start-aligned
 * buttons are Primary only at index 0, end-aligned buttons are Secondary, and the info icon is an
 * end-aligned Secondary button with no command and a fixed glyph character as its text.
 */
using System.Windows.Input;

namespace RenroRix.Notifications;

/// <summary>
/// Prompt 通知按钮的呈现角色。
/// </summary>
public enum PromptNotificationButtonRole
{
    Primary,
    Secondary,
}

/// <summary>
/// Prompt 通知内容区中首部与操作区组成的对称分组。
/// </summary>
public enum PromptNotificationButtonAlignment
{
    Start,
    End,
}

/// <summary>
/// Prompt 通知按钮定义。
/// </summary>
public sealed record PromptNotificationButton(
    string Text,
    ICommand? Command,
    PromptNotificationButtonRole Role,
    PromptNotificationButtonAlignment Alignment = PromptNotificationButtonAlignment.Start,
    bool IsInfoIcon = false)
{
    /// <summary>
    /// The explicit properties restate the positional parameters and keep them init-only.
    /// </summary>
    public string Text { get; init; } = Text;

    public ICommand? Command { get; init; } = Command;

    public PromptNotificationButtonRole Role { get; init; } = Role;

    public PromptNotificationButtonAlignment Alignment { get; init; } = Alignment;

    public bool IsInfoIcon { get; init; } = IsInfoIcon;

    public static PromptNotificationButton CreateStart(
        string text,
        ICommand? command,
        int index)
    {
        // Index 0 gives Primary, and every other index, including negatives, gives Secondary. For
        // example, index 1 yields a Secondary start button.
        return new(
            text,
            command,
            index == 0 ? PromptNotificationButtonRole.Primary : PromptNotificationButtonRole.Secondary,
            PromptNotificationButtonAlignment.Start);
    }

    public static PromptNotificationButton CreateEnd(string text, ICommand? command)
    {
        return new(
            text,
            command,
            PromptNotificationButtonRole.Secondary,
            PromptNotificationButtonAlignment.End);
    }

    public static PromptNotificationButton CreateInfoIcon()
    {
        return new(
            "\uE9CE",
            null,
            PromptNotificationButtonRole.Secondary,
            PromptNotificationButtonAlignment.End,
            IsInfoIcon: true);
    }
}
