// Stand-in for ReactiveUI.Validation (not served here): per-property rules surfaced through INotifyDataErrorInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Helpers
{
    /// <summary>
    /// In this stub, rules live in a private list filled through an internal method, unlike
    /// ReactiveUI.Validation, whose ReactiveValidationObject exposes a ValidationContext that holds
    /// its rules.
    /// </summary>
    public abstract class ReactiveValidationObject : ReactiveObject, INotifyDataErrorInfo
    {
        sealed class Rule { public string Prop = "", Msg = ""; public bool Bad; }
        readonly List<Rule> _rules = new();

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;
        public bool HasErrors { get { lock (_rules) return _rules.Any(r => r.Bad); } }

        public IEnumerable GetErrors(string? propertyName)
        {
            lock (_rules) return _rules.Where(r => r.Bad && (string.IsNullOrEmpty(propertyName) || r.Prop == propertyName)).Select(r => r.Msg).ToList();
        }

        internal IDisposable AddRule(string prop, IObservable<bool> isValid, string msg)
        {
            var rule = new Rule { Prop = prop, Msg = msg };
            lock (_rules) _rules.Add(rule);
            var sub = isValid.Subscribe(ok => Set(rule, !ok));
            return Disposable.Create(() => { sub.Dispose(); Set(rule, false); lock (_rules) _rules.Remove(rule); });
        }

        void Set(Rule rule, bool bad)
        {
            lock (_rules) { if (rule.Bad == bad) return; rule.Bad = bad; }
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(rule.Prop));
            this.RaisePropertyChanged(nameof(HasErrors));
        }
    }
}

namespace ReactiveUI.Validation.Extensions
{
    public static class ValidatableViewModelExtensions
    {
        public static IDisposable ValidationRule<TViewModel, TProp>(this TViewModel vm, Expression<Func<TViewModel, TProp>> property, Func<TProp, bool> isValid, string message)
            where TViewModel : ReactiveValidationObject
            => vm.ValidationRule(property, vm.WhenAnyValue(property).Select(isValid), message);

        public static IDisposable ValidationRule<TViewModel, TProp>(this TViewModel vm, Expression<Func<TViewModel, TProp>> property, IObservable<bool> isValid, string message)
            where TViewModel : ReactiveValidationObject
        {
            var body = property.Body is UnaryExpression u ? u.Operand : property.Body;
            return vm.AddRule(((MemberExpression)body).Member.Name, isValid, message);
        }
    }
}
