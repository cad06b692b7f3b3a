/*
 * Immutable record, compared by value, holding three strings: Key, Name and Unit.
 */
namespace App.Efb;

public sealed record PlanItem(string Key, string Name, string Unit)
{
}
