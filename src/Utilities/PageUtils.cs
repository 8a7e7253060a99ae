/*
 * Finds, names, activates and tags Rhino layout pages. Lookups go through GetPageViews, which
 * accepts a null document and skips null pages, and FindFirstLayout returns the first match or
 * null. Per-page metadata is stored as user strings on each page's main viewport, which is also
 * where the cargo lookup reads its LayoutLashingId key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;

namespace LanriLor.Utilities
{
    public static class PageUtils
    {
        public static IEnumerable<RhinoPageView> GetPageViews(RhinoDoc doc)
        {
            return doc?.Views.GetPageViews()?.Where(page => page != null) ?? Array.Empty<RhinoPageView>();
        }

        /// <summary>
        /// Guid.Empty returns null at once; otherwise the Guid's default hyphenated form is
        /// compared, ignoring case, with the stored text.
        /// </summary>
        public static RhinoPageView FindFirstLayoutByCargoId(RhinoDoc doc, Guid cargoId)
        {
            if (cargoId == Guid.Empty)
            {
                return null;
            }

            string idString = cargoId.ToString();
            return FindFirstLayout(doc, page => string.Equals(
                GetUserText(page, "LayoutLashingId"),
                idString,
                StringComparison.OrdinalIgnoreCase));
        }

        public static RhinoPageView FindFirstLayoutByName(RhinoDoc doc, string pageName)
        {
            if (string.IsNullOrEmpty(pageName))
            {
                return null;
            }

            return FindFirstLayout(doc, page => page.PageName.Equals(pageName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A suffix is always appended, starting at 1, even when the bare name is free; for
        /// example, with Plan1 and Plan2 present, "Plan" gives Plan3. Blank input returns null.
        /// </summary>
        public static string GetUniquePageName(RhinoDoc doc, string pageName)
        {
            if (string.IsNullOrWhiteSpace(pageName))
            {
                return null;
            }

            int suffix = 1;
            while (FindFirstLayoutByName(doc, pageName + suffix) is not null)
            {
                suffix++;
            }

            return pageName + suffix;
        }

        public static bool ActivatePage(RhinoDoc doc, RhinoPageView pageView, bool redraw = true)
        {
            if (doc is null || pageView is null)
            {
                return false;
            }

            // Marks the page as active and makes it the document's active view; the redraw can be
            // deferred when more changes follow.
            pageView.SetPageAsActive();
            doc.Views.ActiveView = pageView;
            if (redraw)
            {
                doc.Views.Redraw();
            }

            return true;
        }

        public static string GetUserText(RhinoPageView pageView, string key)
        {
            return pageView?.MainViewport is null || string.IsNullOrWhiteSpace(key)
                ? null
                : pageView.MainViewport.GetUserString(key);
        }

        /// <summary>
        /// A null value is stored as an empty string; a missing viewport or a blank key logs a
        /// warning and returns Failure without writing anything.
        /// </summary>
        public static Result SetUserText(RhinoPageView pageView, string key, string value)
        {
            if (pageView?.MainViewport is null)
            {
                Logger.Warn("Cannot store page layout metadata because the layout viewport is not available.");
                return Result.Failure;
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                Logger.Warn("Cannot store page layout metadata because the key is empty.");
                return Result.Failure;
            }

            pageView.MainViewport.SetUserString(key, value ?? string.Empty);
            return Result.Success;
        }

        private static RhinoPageView FindFirstLayout(RhinoDoc doc, Func<RhinoPageView, bool> predicate)
        {
            return predicate is null
                ? null
                : GetPageViews(doc).FirstOrDefault(predicate);
        }
    }
}
