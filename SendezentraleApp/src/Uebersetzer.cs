/*
 * Translates a finished WPF interface into English, but only if Sprache.IstEnglisch holds when
 * Einschalten runs. Class handlers catch each FrameworkElement's SizeChanged and each ToolTip
 * opening, and pass the element to Uebersetzen. Uebersetzen picks, by control type, which unbound
 * string properties to run through Sprache.T. Erschienen then has Beobachten attach change
 * listeners to text blocks, plain content controls and combo boxes without ItemsSource, so later
 * changes are translated again on the dispatcher. The attached Beobachtet flag marks handled
 * elements; unloading a watched element clears the flag and its listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using Sendezentrale.Sprachen;

namespace Sendezentrale.App;

/// <summary>
/// Schaltet die fertige Oberfläche auf Englisch.
///
/// Erscheint ein Element oder öffnet sich ein Tooltip, werden seine Texte übersetzt;
/// ändert sich ein ungebundener Text später, wird er erneut übersetzt.
/// </summary>
public static class Uebersetzer
{
    /// <summary>
    /// Only SizeChanged and Opened events raised after this call reach the handlers, so elements
    /// that were already sized and do not resize stay untranslated; in German mode nothing is
    /// registered.
    /// </summary>
    public static void Einschalten()
    {
        if (!Sprache.IstEnglisch)
        {
            return;
        }

        // SizeChanged is raised once an element first gets a layout size, so it marks the moment
        // an element appears; handledEventsToo keeps the handler running even when another handler
        // has marked the event handled.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(Erschienen),
            handledEventsToo: true);

        // Tooltips liegen in einem eigenen Fenster; gebaut werden sie erst, wenn sie
        // aufklappen. Übersetzt werden sie beim Öffnen.
        EventManager.RegisterClassHandler(
            typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler(ToolTipAuf),
            handledEventsToo: true);
    }

    private static void ToolTipAuf(object sender, RoutedEventArgs e)
    {
        if (sender is ToolTip tipp)
        {
            Uebersetzen(tipp);
        }
    }

    private static void Erschienen(object sender, SizeChangedEventArgs e)
    {
        // The flag turns every later resize of the same element into a no-op.
        if (sender is not FrameworkElement element
            || element.GetValue(BeobachtetProperty) is true)
        {
            return;
        }

        Uebersetzen(element);
        Beobachten(element);
        // The flag is set only after Beobachten, which returns early for flagged elements; on
        // elements that Beobachten does not watch, the flag stays set for good, since only its
        // Unloaded handlers clear it.
        element.SetValue(BeobachtetProperty, true);
    }

    /// <summary>
    /// Hält das Element englisch, wenn sich sein Text später ändert. Übersetzt wird auf
    /// dem Dispatcher, nachdem die Änderung durchgelaufen ist. Die Spur wird mit dem
    /// Element aufgegeben, sonst wüchse die Oberfläche mit jeder Kachel, die man je
    /// geöffnet hat.
    /// </summary>
    private static void Beobachten(DependencyObject element)
    {
        if (element is not FrameworkElement fe
            || fe.GetValue(BeobachtetProperty) is true)
        {
            return;
        }

        // Combo boxes are watched through SelectionChanged rather than a property descriptor, and
        // the handler is removed again on Unloaded together with the flag.
        if (fe is ComboBox auswahl)
        {
            void gewechselt(object? _, SelectionChangedEventArgs e)
            {
                // Deferred to DataBind priority so that the selection change completes first;
                // ItemsSource is checked again at that point because bound lists are left alone.
                auswahl.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                {
                    if (auswahl.ItemsSource is null)
                    {
                        AuswahlUebersetzen(auswahl);
                    }
                }));
            }

            auswahl.SelectionChanged += gewechselt;
            auswahl.SetValue(BeobachtetProperty, true);
            RoutedEventHandler? los = null;
            los = (_, _) =>
            {
                auswahl.SelectionChanged -= gewechselt;
                auswahl.SetValue(BeobachtetProperty, false);
                auswahl.Unloaded -= los;
            };
            auswahl.Unloaded += los;
            return;
        }

        // Only TextBlock.Text, and the Content of plain content controls outside bound lists, get
        // a listener; headered controls and all other types return here.
        DependencyPropertyDescriptor? descriptor = fe switch
        {
            TextBlock => TextAenderung,
            ContentControl c when c is not HeaderedContentControl && !AusListe(c) => InhaltAenderung,
            _ => null,
        };
        if (descriptor is null)
        {
            return;
        }

        void geaendert(object? _, EventArgs e)
        {
            // Each change queues a full Uebersetzen, and its own write raises one more change;
            // because Setzen writes only when T alters the string, the chain ends once T returns
            // its input.
            fe.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => Uebersetzen(fe)));
        }

        descriptor.AddValueChanged(fe, geaendert);
        fe.SetValue(BeobachtetProperty, true);
        RoutedEventHandler? weg = null;
        // Unloading removes the listener, clears the flag so that Erschienen handles the element
        // again if SizeChanged is raised for it later, and unhooks this handler itself.
        weg = (_, _) =>
        {
            descriptor.RemoveValueChanged(fe, geaendert);
            fe.SetValue(BeobachtetProperty, false);
            fe.Unloaded -= weg;
        };
        fe.Unloaded += weg;
    }

    /// <summary>
    /// Can also be called directly; it translates once and neither sets the flag nor attaches
    /// listeners.
    /// </summary>
    public static void Uebersetzen(DependencyObject element)
    {
        // Cases are tested in order, so a Window is caught before the general ContentControl case
        // and only its title changes; an opened ToolTip falls to the last case and has its Content
        // translated.
        switch (element)
        {
            case Window fenster:
                Setzen(fenster, Window.TitleProperty);
                break;
            case ListView liste when liste.View is GridView tabelle:
                foreach (GridViewColumn spalte in tabelle.Columns)
                {
                    // Only string headers without a binding are touched, and a header that T
                    // leaves unchanged is not written back.
                    if (spalte.Header is string kopf
                        && !Gebunden(spalte, GridViewColumn.HeaderProperty))
                    {
                        string englisch = Sprache.T(kopf);
                        if (englisch != kopf)
                        {
                            spalte.Header = englisch;
                        }
                    }
                }

                break;
            // A combo box with an ItemsSource matches no case below, so only its string tooltip is
            // handled.
            case ComboBox auswahl when auswahl.ItemsSource is null:
                AuswahlUebersetzen(auswahl);
                break;
            case TextBlock block:
                TextblockUebersetzen(block);
                break;
            case TextBox or PasswordBox or RichTextBox:
                break;
            case HeaderedContentControl kopf:
                Setzen(kopf, HeaderedContentControl.HeaderProperty);
                Setzen(kopf, ContentControl.ContentProperty);
                break;
            case HeaderedItemsControl kopf:
                Setzen(kopf, HeaderedItemsControl.HeaderProperty);
                break;
            case ContentControl c when !AusListe(c):
                Setzen(c, ContentControl.ContentProperty);
                break;
        }

        // Every element also gets its tooltip translated when that tooltip is a plain string;
        // ToolTip objects are handled when they open.
        if (element is FrameworkElement fe)
        {
            Setzen(fe, FrameworkElement.ToolTipProperty);
        }
        else if (element is FrameworkContentElement fce)
        {
            // Tooltips an Inline-Texten
            Setzen(fce, FrameworkContentElement.ToolTipProperty);
        }
    }

    /// <summary>
    /// Übersetzt die fest eingetragenen Einträge einer Auswahlliste und frischt die
    /// angezeigte Auswahl auf.
    /// </summary>
    private static void AuswahlUebersetzen(ComboBox auswahl)
    {
        bool veraendert = false;
        // Only ComboBoxItem entries with string Content are translated; other items are skipped.
        foreach (ComboBoxItem eintrag in auswahl.Items.OfType<ComboBoxItem>())
        {
            if (eintrag.Content is not string deutsch)
            {
                continue;
            }

            string englisch = Sprache.T(deutsch);

            if (englisch is not null && englisch != deutsch)
            {
                eintrag.Content = englisch;
                veraendert = true;
            }
        }

        // Without a change there is nothing to refresh, and editable boxes are left out of the
        // refresh.
        if (!veraendert || auswahl.IsEditable)
        {
            return;
        }

        try
        {
            // The closed box shows its selected content separately, so the nonpublic
            // UpdateSelectionBoxItem is invoked by reflection to show the new text; if the method
            // is not found the call is skipped, and invocation or access failures are swallowed.
            typeof(ComboBox).GetMethod(
                "UpdateSelectionBoxItem",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(auswahl, null);
        }
        catch (Exception ex) when (ex is System.Reflection.TargetInvocationException
                                       or MemberAccessException)
        {
        }
    }

    /// <summary>
    /// Ein Inhalt aus einer Liste (DataTemplate-Zeile) ist eine Listenzelle: ihren
    /// Text trägt die Zeile, und sie selbst gehört der Liste.
    /// </summary>
    private static bool AusListe(ContentControl c)
    {
        // ItemsControlFromItemContainer yields the ItemsControl that owns c as an item container,
        // or null; only containers of a list with an ItemsSource count, so hand-written items are
        // still translated.
        ItemsControl? liste = ItemsControl.ItemsControlFromItemContainer(c);
        return liste?.ItemsSource is not null;
    }

    /// <summary>
    /// Übersetzt einen Textblock im Ganzen oder, wenn er aus mehreren Abschnitten
    /// besteht, Abschnitt für Abschnitt.
    /// </summary>
    private static void TextblockUebersetzen(TextBlock block)
    {
        if (Gebunden(block, TextBlock.TextProperty))
        {
            return;
        }

        // Setting Text replaces all inlines with one run, so it is done only for at most one Run;
        // with "Hallo <Bold>Welt</Bold>" there are two inlines, and the runs "Hallo " and "Welt"
        // are translated separately, which keeps the bold formatting.
        bool einTeil = block.Inlines.Count <= 1
                       && block.Inlines.FirstInline is Run or null;
        if (einTeil)
        {
            Setzen(block, TextBlock.TextProperty);
            return;
        }

        // ToList fixes the list of runs before any Run is written.
        foreach (Run teil in Laeufe(block.Inlines).ToList())
        {
            Setzen(teil, Run.TextProperty);
        }
    }

    /// <summary>
    /// Sammelt die Textabschnitte, auch aus verschachtelten Spans.
    /// </summary>
    private static IEnumerable<Run> Laeufe(InlineCollection inlines)
    {
        // Inlines that are neither Run nor Span, such as line breaks, yield nothing.
        foreach (Inline inline in inlines)
        {
            if (inline is Run teil)
            {
                yield return teil;
            }
            else if (inline is Span span)
            {
                foreach (Run darin in Laeufe(span.Inlines))
                {
                    yield return darin;
                }
            }
        }
    }

    private static bool Gebunden(DependencyObject d, DependencyProperty p)
    {
        // Any binding expression counts, including multi and priority bindings.
        return BindingOperations.GetBindingExpressionBase(d, p) is not null;
    }

    /// <summary>
    /// Übersetzt den Wert einer Eigenschaft, wenn er ungebunden ist und lokal oder aus
    /// einer Vorlage gesetzt wurde.
    /// </summary>
    private static void Setzen(DependencyObject d, DependencyProperty p)
    {
        if (Gebunden(d, p))
        {
            return;
        }

        if (d.GetValue(p) is not string alt || alt.Length == 0)
        {
            return;
        }

        // Values from styles, triggers, defaults or inheritance are skipped; only local or
        // template values, or expressions such as resource references, pass.
        ValueSource quelle = DependencyPropertyHelper.GetValueSource(d, p);
        if (!quelle.IsExpression
            && quelle.BaseValueSource is not (BaseValueSource.Local
                                              or BaseValueSource.ParentTemplate))
        {
            return;
        }

        // Elements whose templated parent is a ContentPresenter are skipped, because their text
        // stems from the presented content, which the content cases handle on the owning control.
        if (quelle.BaseValueSource == BaseValueSource.ParentTemplate
            && d is FrameworkElement {TemplatedParent: ContentPresenter})
        {
            return;
        }

        string neu = Sprache.T(alt);
        // Nothing is written when T returns the same text, whether the same instance or an equal
        // string.
        if (!ReferenceEquals(neu, alt) && neu != alt)
        {
            d.SetValue(p, neu);
        }
    }

    /// <summary>
    /// Descriptors that Beobachten uses to watch changes of TextBlock.Text and
    /// ContentControl.Content per element.
    /// </summary>
    private static readonly DependencyPropertyDescriptor TextAenderung =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    private static readonly DependencyPropertyDescriptor InhaltAenderung =
        DependencyPropertyDescriptor.FromProperty(
            ContentControl.ContentProperty, typeof(ContentControl));

    /// <summary>
    /// Ob das Element schon übersetzt und beobachtet wird.
    /// </summary>
    private static readonly DependencyProperty BeobachtetProperty =
        DependencyProperty.RegisterAttached(
            "Beobachtet", typeof(bool), typeof(Uebersetzer), new PropertyMetadata(false));
}
