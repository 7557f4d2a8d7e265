using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace OptiControl.Wpf;

/// <summary>
/// Translates the texts of a WPF view through UiText, as UiText.Apply does for a WinForms control
/// tree: every element of the logical tree gets its text, content, header, tooltip, automation
/// name and window title in the current language. Polish is the source; the source text of each
/// property is kept, so a later pass in Polish puts it back. Bound values, input text and data
/// items are left alone.
/// </summary>
internal static class WpfText
{
    /// <summary>
    /// The source text and the text last written, per element and property. Weak, so the table
    /// does not keep removed pages alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Kept>> originals = new();

    private sealed class Kept
    {
        public string Source = "";
        public string Shown = "";
    }

    public static void Translate(DependencyObject root)
    {
        TranslateOne(root);
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject element) Translate(element);
        }
    }

    private static void TranslateOne(DependencyObject element)
    {
        switch (element)
        {
            // A TextBlock holds either its Text or inlines (runs, links); only one of them is set.
            case TextBlock block when block.ReadLocalValue(TextBlock.TextProperty) != DependencyProperty.UnsetValue:
                Set(block, TextBlock.TextProperty);
                break;
            case TextBlock block:
                Inlines(block.Inlines);
                break;
            case TextBox:
                // What the user types is not translated.
                break;
            case HeaderedContentControl headered:
                Set(headered, HeaderedContentControl.HeaderProperty);
                Set(headered, ContentControl.ContentProperty);
                break;
            case HeaderedItemsControl headeredItems:
                Set(headeredItems, HeaderedItemsControl.HeaderProperty);
                break;
            case ContentControl content:
                Set(content, ContentControl.ContentProperty);
                break;
        }
        if (element is Window window) Set(window, Window.TitleProperty);
        if (element is FrameworkElement framework) Set(framework, FrameworkElement.ToolTipProperty);
        Set(element, AutomationProperties.NameProperty);
    }

    private static void Inlines(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run) Set(run, Run.TextProperty);
            else if (inline is Span span) Inlines(span.Inlines);
        }
    }

    /// <summary>
    /// Writes the translation of the property's source text. A text that is neither the kept source
    /// nor what was written last was set by the view since, and becomes the new source.
    /// </summary>
    private static void Set(DependencyObject element, DependencyProperty property)
    {
        // Only a plain local string counts; a binding reads as its expression, not a string.
        if (element.ReadLocalValue(property) is not string current || BindingOperations.IsDataBound(element, property)) return;
        var kept = originals.GetOrCreateValue(element);
        if (!kept.TryGetValue(property, out var text) || (current != text.Source && current != text.Shown))
        {
            kept[property] = text = new Kept { Source = current };
        }
        text.Shown = UiText.Translate(text.Source);
        if (text.Shown != current) element.SetValue(property, text.Shown);
    }
}
