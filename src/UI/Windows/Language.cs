namespace Ironbound.UI.Windows;

/// <summary>
/// The book tab labels, read each time the tabs are built so a language change shows on the next
/// open.
/// </summary>
internal static class Language
{
    internal static string Skills => UiLocalization.Text("book.skills", "Skills");
    internal static string Trophies => UiLocalization.Text("book.trophies", "Trophies");
    internal static string Compendium => UiLocalization.Text("book.compendium", "Compendium");
    internal static string Achievements => UiLocalization.Text("book.achievements", "Achievements");
}
