/*
 * Bundles fixed string lists and string pairs with two functions that build further lists from a
 * string key.
 */
using System;
using System.Windows;
using System.Collections.Generic;

namespace Sendezentrale.App;

/// <summary>
/// Strecken and Punktetabellen store only delegates, so their lists are computed on each call
/// rather than held in the record.
/// </summary>
public sealed record Planvorrat(
    IReadOnlyList<string> Spiele,
    IReadOnlyList<string> Designs,
    IReadOnlyList<string> Stile,
    IReadOnlyList<(string Ordner, string Benennung)> Kanaele,
    Func<string, IReadOnlyList<string>> Strecken,
    IReadOnlyList<(string Spiel, string Vorlage)> Punktevorlagen,
    Func<string, IReadOnlyList<string>> Punktetabellen);
