/*
 * Defines the four built-in field keys used as option FieldKey values and the default labels from
 * which seed fields are built, taken in the dictionary's enumeration order.
 */
namespace PrineRa.ToolShell.Services;

public static class PlanningFieldDefinitions
{
    public const string Einsatzfeld = "einsatzfeld";
    public const string Arbeitsplatz = "arbeitsplatz";
    public const string Aufgabe1 = "aufgabe1";
    public const string Aufgabe2 = "aufgabe2";

    public static readonly IReadOnlyDictionary<string, string> FieldLabels = new Dictionary<string, string>
    {
        [Einsatzfeld] = "Einsatzfeld",
        [Arbeitsplatz] = "Platz / Arbeitsplatz",
        [Aufgabe1] = "Aufgabe 1",
        [Aufgabe2] = "Aufgabe 2"
    };
}
