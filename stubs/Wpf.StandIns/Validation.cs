// Stand-in for ReactiveUI.Validation (not served here): the rules SetNetworkPropertiesViewModel declares and IsValid().
// The app builds against it on Windows too.
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;

namespace ReactiveUI.Validation.Abstractions
{
    public interface IValidatableViewModel
    {
        ValidationContext ValidationContext { get; }
    }
}

namespace ReactiveUI.Validation.Contexts
{
    /// <summary>Holds each rule's validity; valid while every rule is.</summary>
    public class ValidationContext
    {
        private readonly List<IObservable<bool>> _rules = new();

        public void Add(IObservable<bool> rule) => _rules.Add(rule);

        public IObservable<bool> Valid => _rules.Count == 0 ? Observable.Return(true) : _rules.CombineLatest(all => all.All(v => v)).DistinctUntilChanged();
    }
}

namespace ReactiveUI.Validation.Helpers
{
    // The namespace is imported; nothing from it is used.
    internal static class NamespaceMarker
    {
    }
}

namespace ReactiveUI.Validation.Extensions
{
    public static class ValidatableViewModelExtensions
    {
        public static IObservable<bool> ValidationRule<TViewModel, TProperty>(this TViewModel viewModel, Expression<Func<TViewModel, TProperty>> property,
            Func<TProperty, bool> isPropertyValid, Func<TProperty, string> message)
            where TViewModel : IReactiveObject, IValidatableViewModel
        {
            var rule = viewModel.WhenAnyValue(property).Select(isPropertyValid).Replay(1).RefCount();
            viewModel.ValidationContext.Add(rule);
            return rule;
        }

        public static IObservable<bool> IsValid<TViewModel>(this TViewModel viewModel) where TViewModel : IValidatableViewModel =>
            viewModel.ValidationContext.Valid;
    }
}
