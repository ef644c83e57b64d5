// Stand-in for ReactiveUI.Fody (not served): the [Reactive] attribute its weaver looks for.
using System;

namespace ReactiveUI.Fody.Helpers
{
	/// <summary>A property whose setter raises ReactiveUI's change notifications.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ReactiveAttribute : Attribute { }
}
