using System.Text.Json;

namespace Advisories
{
    /// <summary>
    /// Одиночная переменная с её значением.
    /// </summary>
    /// <param name="Name">Наименование переменной.</param>
    /// <param name="Value">Значение переменной.</param>
    public sealed record NamedValue(string Name, double Value)
    {
    }
}
