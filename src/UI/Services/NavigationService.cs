/*
 * Replaces the displayed content through the supplied callback, creating a fresh view on every
 * call and optionally setting a given view model as its DataContext.
 */
namespace LanriLor.UI.Services;

using System;
using System.Windows;

public class NavigationService(Action<object> setContent)
{
    public void Navigate<TView>() where TView : FrameworkElement, new()
    {
        setContent(new TView());
    }

    public void Navigate<TView, TViewModel>(TViewModel viewModel) where TView : FrameworkElement, new()
    {
        TView view = new TView { DataContext = viewModel };
        setContent(view);
    }
}
