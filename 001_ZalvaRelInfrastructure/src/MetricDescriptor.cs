/*
 * Immutable description of one metric: its key, category, display name, unit, and the list of
 * CounterKey variants that can supply it. Equality and hashing cover all five members, but the
 * list is compared as one object, not element by element. ToString, Clone and Deconstruct read the
 * members in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Sampling;

sealed class MetricDescriptor : IEquatable<MetricDescriptor>
{
	public MetricDescriptor(string metricKey, string category, string displayName, string unit, IReadOnlyList<CounterKey> variants)
	{
		this.metricKey = metricKey;
		this.category = category;
		this.displayName = displayName;
		this.unit = unit;
		this.variants = variants;
	}

	readonly string metricKey;
	readonly string category;
	readonly string displayName;
	readonly string unit;
	/// <summary>
	/// The list is held as given; neither the constructor nor Clone copies it. If a caller mutates
	/// the underlying collection, this descriptor reports the changed contents.
	/// </summary>
	readonly IReadOnlyList<CounterKey> variants;

	private Type EqualityContract =>
		typeof(MetricDescriptor);

	public string MetricKey
	{
		get => metricKey;
		init => metricKey = value;
	}

	public string Category
	{
		get => category;
		init => category = value;
	}

	public string DisplayName
	{
		get => displayName;
		init => displayName = value;
	}

	public string Unit
	{
		get => unit;
		init => unit = value;
	}

	public IReadOnlyList<CounterKey> Variants
	{
		get => variants;
		init => variants = value;
	}

	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("MetricDescriptor");
		builder.Append(" { ");
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}
		builder.Append('}');
		return builder.ToString();
	}

	bool PrintMembers(StringBuilder builder)
	{
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("MetricKey");
		builder.Append(" = ");
		builder.Append(MetricKey);
		builder.Append(", ");
		builder.Append("Category");
		builder.Append(" = ");
		builder.Append(Category);
		builder.Append(", ");
		builder.Append("DisplayName");
		builder.Append(" = ");
		builder.Append(DisplayName);
		builder.Append(", ");
		builder.Append("Unit");
		builder.Append(" = ");
		builder.Append(Unit);
		builder.Append(", ");
		builder.Append("Variants");
		builder.Append(" = ");
		// Append(object) uses the list's own ToString. For a List<CounterKey> that is its type
		// name, not the keys it holds.
		builder.Append(Variants);
		return true;
	}

	public static bool operator !=(MetricDescriptor left, MetricDescriptor right)
	{
		return !(left == right);
	}

	public static bool operator ==(MetricDescriptor left, MetricDescriptor right)
	{
		return (object)left == (object)right || (left is not null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// The last term uses the list object's GetHashCode. For a List<T> or an array that is
		// identity-based, so descriptors built from separate but equal lists usually hash apart.
		return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(metricKey)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(category)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(displayName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(unit)) * -1521134295 + EqualityComparer<IReadOnlyList<CounterKey>>.Default.GetHashCode(variants);
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as MetricDescriptor);
	}

	public bool Equals(MetricDescriptor other)
	{
		// Variants is compared through the list's own Equals. With a List<T> or an array, two
		// separate lists of equal keys make the descriptors unequal. Sharing one list instance, as
		// Clone does, keeps them equal.
		return (object)this == (object)other || ((object)other is not null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(metricKey, other.metricKey) && EqualityComparer<string>.Default.Equals(category, other.category) && EqualityComparer<string>.Default.Equals(displayName, other.displayName) && EqualityComparer<string>.Default.Equals(unit, other.unit) && EqualityComparer<IReadOnlyList<CounterKey>>.Default.Equals(variants, other.variants));
	}

	public MetricDescriptor Clone()
	{
		return new MetricDescriptor(this);
	}

	MetricDescriptor(MetricDescriptor original)
	{
		metricKey = original.metricKey;
		category = original.category;
		displayName = original.displayName;
		unit = original.unit;
		// Copies the list reference, so the clone and the original share one variants list.
		variants = original.variants;
	}

	public void Deconstruct(out string metricKey, out string category, out string displayName, out string unit, out IReadOnlyList<CounterKey> variants)
	{
		metricKey = MetricKey;
		category = Category;
		displayName = DisplayName;
		unit = Unit;
		variants = Variants;
	}
}
