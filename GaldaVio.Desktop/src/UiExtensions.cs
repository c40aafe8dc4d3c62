using Avalonia.Controls;
using Avalonia.Controls.Selection;

namespace GaldaVio.Desktop;

internal static class UiExtensions
{
    /// <summary>
    /// Runs setup on a value built inline, such as a control inside an initializer, and hands the
    /// same value back.
    /// </summary>
    internal static T Also<T>(this T value, Action<T> setup)
    {
        setup(value);
        return value;
    }

    /// <summary>Places a control in a grid row and hands it back.</summary>
    internal static T WithRow<T>(this T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>
    /// Starts a batch of selection changes that raises one change notification when disposed.
    /// </summary>
    internal static IDisposable BatchUpdate(this ISelectionModel selection)
    {
        selection.BeginBatchUpdate();
        return new Batch(selection);
    }

    private sealed class Batch(ISelectionModel selection) : IDisposable
    {
        public void Dispose() => selection.EndBatchUpdate();
    }
}
