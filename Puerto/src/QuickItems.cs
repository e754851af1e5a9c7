/*
 * Immutable records for a quick-access menu: sections hold entries, and entries hold actions plus
 * volumes that each carry their own open and speed actions.
 */
namespace Puerto;

/// <summary>
/// Omitted flags default to false, so a plain action is just a label, symbol and callback.
/// </summary>
internal sealed record QuickAction(string Label, string Symbol, Action Invoke, bool MenuOnly = false, bool InHeader = false, bool EntryAction = false);
internal sealed record QuickVolume(string Label, string Detail, double Used, string Preferred, QuickAction Open, QuickAction Speed);
internal sealed record QuickEntry(string Name, string Detail, string Symbol, QuickAction[] Actions, QuickVolume[] Volumes, bool Physical = false, System.Windows.Media.ImageSource? CustomIcon = null);
internal sealed record QuickSection(string Name, QuickEntry[] Entries);
