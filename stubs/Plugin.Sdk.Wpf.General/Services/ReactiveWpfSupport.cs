// Stand-in for what ReactiveUI.WPF (not served here) gives the plug-in framework's WPF part: view activation and dependency property changes.
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Services;

internal sealed class FrameworkElementActivation : IActivationForViewFetcher
{
    public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

    public IObservable<bool> GetActivationForView(IActivatableView view)
    {
        if (view is not FrameworkElement element)
        {
            return Observable.Return(false);
        }

        var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Loaded += h, h => element.Loaded -= h);
        var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Unloaded += h, h => element.Unloaded -= h);
        // Activation here follows only Loaded and Unloaded; ReactiveUI.WPF's own fetcher also
        // watches IsHitTestVisible.
        return loaded.Select(_ => true).Merge(unloaded.Select(_ => false)).StartWith(element.IsLoaded).DistinctUntilChanged();
    }
}

internal sealed class DependencyPropertyObservation : ICreatesObservableForProperty
{
    public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false) =>
        !beforeChanged && typeof(DependencyObject).IsAssignableFrom(type) && Find(type, propertyName) != null ? 4 : 0;

    public IObservable<IObservedChange<object, object?>> GetNotificationForProperty(object sender, Expression expression,
        string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
    {
        var descriptor = DependencyPropertyDescriptor.FromProperty(Find(sender.GetType(), propertyName), sender.GetType());
        return Observable.Create<IObservedChange<object, object?>>(observer =>
        {
            EventHandler handler = (_, _) => observer.OnNext(new ObservedChange<object, object?>(sender, expression, default));
            descriptor.AddValueChanged(sender, handler);
            return () => descriptor.RemoveValueChanged(sender, handler);
        });
    }

    private static DependencyProperty Find(Type type, string propertyName) =>
        type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty;
}
