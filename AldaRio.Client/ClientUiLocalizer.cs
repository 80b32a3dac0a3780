/*
 * Localizes a WPF window in place by walking its logical and visual trees and replacing literal
 * text on common text-bearing controls and column headers with its translation for the current
 * language. For each object, an attached dictionary remembers the English source and the text last
 * applied. Calling Apply again after a language change therefore translates from the source rather
 * than from an already translated string. A visited set compared by reference makes each object be
 * handled once even when both trees reach it.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace AldaRio.Client;

internal static class ClientUiLocalizer
{
    /// <summary>
    /// The map holds a slot such as "Text" for the source text and "Text.Applied" for the text last
    /// set.
    /// </summary>
    private static readonly DependencyProperty SourceMapProperty =
        DependencyProperty.RegisterAttached(
            "SourceMap",
            typeof(Dictionary<string, string>),
            typeof(ClientUiLocalizer),
            new PropertyMetadata(null));

    public static void Apply(Window window)
    {
        // Reference equality keeps objects that override Equals from being treated as already
        // seen.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        Visit(window, visited);
    }

    private static void Visit(object? current, HashSet<object> visited)
    {
        if (current is null || !visited.Add(current))
            return;

        switch (current)
        {
            // Bound properties are skipped, since setting a local value would replace the binding.
            case Window window when !BindingOperations.IsDataBound(window, Window.TitleProperty):
                ApplyString(window, nameof(Window.Title), () => window.Title, value => window.Title = value);
                break;
            case TextBlock textBlock when !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty):
                ApplyString(textBlock, nameof(TextBlock.Text), () => textBlock.Text, value => textBlock.Text = value);
                break;
            case Run run when !BindingOperations.IsDataBound(run, Run.TextProperty):
                ApplyString(run, nameof(Run.Text), () => run.Text, value => run.Text = value);
                break;
            // Only string content is translated; content that is itself an element is reached by
            // the tree walk.
            case Button button when button.Content is string && !BindingOperations.IsDataBound(button, ContentControl.ContentProperty):
                ApplyString(button, nameof(ContentControl.Content), () => (string)button.Content, value => button.Content = value);
                break;
            case CheckBox checkBox when checkBox.Content is string && !BindingOperations.IsDataBound(checkBox, ContentControl.ContentProperty):
                ApplyString(checkBox, nameof(ContentControl.Content), () => (string)checkBox.Content, value => checkBox.Content = value);
                break;
            case GroupBox groupBox when groupBox.Header is string && !BindingOperations.IsDataBound(groupBox, HeaderedContentControl.HeaderProperty):
                ApplyString(groupBox, nameof(HeaderedContentControl.Header), () => (string)groupBox.Header, value => groupBox.Header = value);
                break;
            case TabItem tabItem when tabItem.Header is string && !BindingOperations.IsDataBound(tabItem, HeaderedContentControl.HeaderProperty):
                ApplyString(tabItem, nameof(HeaderedContentControl.Header), () => (string)tabItem.Header, value => tabItem.Header = value);
                break;
            case ComboBoxItem comboBoxItem when comboBoxItem.Content is string && !BindingOperations.IsDataBound(comboBoxItem, ContentControl.ContentProperty):
                ApplyString(comboBoxItem, nameof(ContentControl.Content), () => (string)comboBoxItem.Content, value => comboBoxItem.Content = value);
                break;
            case DataGridColumn dataGridColumn when dataGridColumn.Header is string:
                ApplyString(dataGridColumn, nameof(DataGridColumn.Header), () => (string)dataGridColumn.Header, value => dataGridColumn.Header = value);
                break;
            case GridViewColumn gridViewColumn when gridViewColumn.Header is string:
                ApplyString(gridViewColumn, nameof(GridViewColumn.Header), () => (string)gridViewColumn.Header!, value => gridViewColumn.Header = value);
                break;
        }

        switch (current)
        {
            // Grid columns are not children in either tree, so they are visited explicitly.
            case DataGrid dataGrid:
                foreach (var column in dataGrid.Columns)
                    Visit(column, visited);
                break;
            case ListView listView when listView.View is GridView gridView:
                foreach (var column in gridView.Columns)
                    Visit(column, visited);
                break;
        }

        // Logical children can be plain objects such as string content; they stop here after being
        // marked visited.
        if (current is not DependencyObject dependencyObject)
            return;

        foreach (var child in EnumerateLogicalChildren(dependencyObject))
            Visit(child, visited);

        // Visual children, including template parts, are walked only for Visual and Visual3D, the
        // types VisualTreeHelper accepts.
        if (dependencyObject is Visual or Visual3D)
        {
            var childCount = VisualTreeHelper.GetChildrenCount(dependencyObject);
            for (var i = 0; i < childCount; i++)
                Visit(VisualTreeHelper.GetChild(dependencyObject, i), visited);
        }
    }

    /// <summary>
    /// Exceptions while getting or advancing the logical-children enumerator end that element's
    /// children, not the whole walk, and null children are skipped. The yield return sits outside
    /// the try blocks because C# forbids it in a try that has a catch.
    /// </summary>
    private static IEnumerable<object> EnumerateLogicalChildren(DependencyObject dependencyObject)
    {
        IEnumerator enumerator;
        try
        {
            enumerator = LogicalTreeHelper.GetChildren(dependencyObject).GetEnumerator();
        }
        catch
        {
            yield break;
        }

        using (enumerator as IDisposable)
        {
            while (true)
            {
                object? child;
                try
                {
                    if (!enumerator.MoveNext())
                        break;

                    child = enumerator.Current;
                }
                catch
                {
                    break;
                }

                if (child is not null)
                    yield return child;
            }
        }
    }

    private static void ApplyString(
        DependencyObject target,
        string slot,
        Func<string?> getter,
        Action<string> setter)
    {
        var current = getter();
        // Blank text is left alone and records nothing.
        if (string.IsNullOrWhiteSpace(current))
            return;

        // Example: with Russian selected, a TextBlock showing "Active" stores source "Active" and
        // its translation as applied text. After switching to English the text still equals the
        // applied value, so the source is kept and "Active" is set back. If code had set the text
        // to "Queued" meanwhile, it would differ and become the new source.
        var sources = GetOrCreateSources(target);
        var appliedSlot = slot + ".Applied";
        string original;
        // A text that differs from the one last applied was set by code since: it becomes the new source.
        if (!sources.TryGetValue(slot, out original!)
            || !string.Equals(current, sources.GetValueOrDefault(appliedSlot), StringComparison.Ordinal))
        {
            // Resolving maps Russian text already in the control back to its English key, so a
            // window first shown in Russian still stores an English source.
            original = ClientLocalization.ResolveSourceText(current);
            sources[slot] = original;
        }
        else
        {
            original = ClientLocalization.ResolveSourceText(original);
            sources[slot] = original;
        }

        // The applied text is stored before it is set, so the next call can tell it apart from a
        // later change by code.
        sources[appliedSlot] = ClientLocalization.Translate(original);
        setter(sources[appliedSlot]);
    }

    private static Dictionary<string, string> GetOrCreateSources(DependencyObject target)
    {
        // The map lives on the object as a local value and is created on first translation.
        if (target.GetValue(SourceMapProperty) is Dictionary<string, string> existing)
            return existing;

        var created = new Dictionary<string, string>(StringComparer.Ordinal);
        target.SetValue(SourceMapProperty, created);
        return created;
    }
}
