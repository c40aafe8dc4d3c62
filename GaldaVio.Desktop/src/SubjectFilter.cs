namespace GaldaVio.Desktop;

/// One row of the subject combo box: `Name` null is the "all subjects"
/// entry. Combo box items read through `ToString`, so the record is the
/// whole row.
internal sealed record SubjectFilterItem(string? Name, string Label)
{
    public override string ToString() => Label;
}

/// The subject combo box content: "All subjects" first, then the
/// journal's subjects.
internal static class SubjectFilter
{
    /// <summary>
    /// Duplicate names produce duplicate rows, and IndexOf then finds the first of them.
    /// </summary>
    internal static IReadOnlyList<SubjectFilterItem> Build(IEnumerable<string> names, string allLabel) =>
        new[] { new SubjectFilterItem(null, allLabel) }
            .Concat(names.Select(name => new SubjectFilterItem(name, name)))
            .ToArray();

    /// <summary>
    /// A null name finds the "all subjects" row at index 0. The match is ordinal and
    /// case-sensitive. An unknown name returns -1.
    /// </summary>
    internal static int IndexOf(IReadOnlyList<SubjectFilterItem> items, string? name)
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (string.Equals(items[index].Name, name, StringComparison.Ordinal))
                return index;
        }
        return -1;
    }
}
