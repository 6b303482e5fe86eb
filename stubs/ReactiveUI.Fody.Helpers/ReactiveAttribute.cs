// Stand-in for ReactiveUI.Fody.Helpers (not served here): the [Reactive] marker woven by stubs/ReactiveUI.Fody.
using System;
namespace ReactiveUI.Fody.Helpers { [AttributeUsage(AttributeTargets.Property)] public sealed class ReactiveAttribute : Attribute { } }
