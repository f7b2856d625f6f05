/*
 * Each step swallows its own failures and falls through to the next, so the method returns null
 * rather than throwing when no object can be found.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenteLor {
  // Finds the object that an import just placed in the document.
  public static partial class AiFloat {
    // Tries, in order:
    //   (1) the range returned by the import: its only item, or its items grouped
    //       (falling back to the first item if grouping fails).
    //   (2) the document's selection: its only item, or its items grouped.
    //   (3) the newest shape on the layer, if the layer gained shapes.
    private static object PickImported(dynamic doc, dynamic layer, dynamic rng, int before) {
      // Stays 0 when rng is null or Count throws, so the range step is skipped and the selection
      // is tried.
      int n = 0;
      try { if (rng != null) n = (int)rng.Count; } catch { }
      // Tries the Item method, then the indexer.
      if (n == 1) { try { return rng.Item(1); } catch { try { return rng[1]; } catch { } } }
      if (n > 1) {
        // A failed group is logged, then the first item is returned.
        try { return rng.Group(); } catch (System.Exception ex) { Log.W("aifloat vecai group rng: " + ex.Message); }
        try { return rng.Item(1); } catch { }
      }
      // Use the document's selection.
      try {
        dynamic sr = null;
        try { sr = doc.SelectionRange; } catch { try { sr = doc.Selection; } catch { } }
        int n2 = 0;
        if (sr != null) { try { n2 = (int)sr.Count; } catch { } }
        // More than one selected item: Group.
        if (n2 == 1) { return sr.Item(1); }
        if (n2 > 1) { try { return sr.Group(); } catch { } }
      } catch { }
      // Last resort: newly added page item on the layer.
      try {
        dynamic items = layer.Shapes;
        int after = (int)items.Count;
        // Compares against the caller's pre-import count: before 3, after 5 returns the front-most
        // Item(1); no growth returns null.
        if (after > before) { return items.Item(1); }
      } catch { }
      return null;
    }
  }
}
