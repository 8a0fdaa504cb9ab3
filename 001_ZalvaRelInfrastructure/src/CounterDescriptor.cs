/*
 * Immutable value type that describes one counter by five strings: raw key, category, display
 * name, unit and metric key. Two instances are equal when all five fields match by ordinal string
 * comparison. The hash code mixes the same five fields, so instances can serve as dictionary or
 * set keys. ToString, Clone and Deconstruct read the same fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Sampling;

sealed class CounterDescriptor : IEquatable<CounterDescriptor>
{
	public CounterDescriptor(string rawKey, string category, string displayName, string unit, string metricKey)
	{
		this.rawKey = rawKey;
		this.category = category;
		this.displayName = displayName;
		this.unit = unit;
		this.metricKey = metricKey;
	}

	readonly string rawKey;
	readonly string category;
	readonly string displayName;
	readonly string unit;
	readonly string metricKey;

	/// <summary>
	/// The class is sealed, so this is always typeof(CounterDescriptor). Equals still compares it,
	/// and GetHashCode uses it as the seed.
	/// </summary>
	private Type EqualityContract =>
		typeof(CounterDescriptor);

	public string RawKey
	{
		get => rawKey;
		// Init accessors let an object initializer replace a value after the constructor has run,
		// as in new CounterDescriptor(...) { Unit = "ms" }. After initialization the fields stay
		// read-only.
		init => rawKey = value;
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

	public string MetricKey
	{
		get => metricKey;
		init => metricKey = value;
	}

	/// <summary>
	/// Produces text such as CounterDescriptor { RawKey = a, Category = b, DisplayName = c, Unit =
	/// d, MetricKey = e }. A null field prints as nothing after its equals sign.
	/// </summary>
	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("CounterDescriptor");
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
		// Throws InsufficientExecutionStackException when the stack is nearly exhausted, rather
		// than overflowing it.
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("RawKey");
		builder.Append(" = ");
		builder.Append(RawKey);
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
		builder.Append("MetricKey");
		builder.Append(" = ");
		builder.Append(MetricKey);
		return true;
	}

	public static bool operator !=(CounterDescriptor left, CounterDescriptor right)
	{
		return !(left == right);
	}

	public static bool operator ==(CounterDescriptor left, CounterDescriptor right)
	{
		// The reference check comes first, so null == null is true. A null left operand with a
		// non-null right operand gives false without calling Equals.
		return (object)left == (object)right || (left is not null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// Each step multiplies the running hash by -1521134295 and adds the next field's hash, and
		// a null string adds 0. Any field added to or removed from Equals must be changed here
		// too, or equal instances could hash apart.
		return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(rawKey)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(category)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(displayName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(unit)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(metricKey);
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as CounterDescriptor);
	}

	public bool Equals(CounterDescriptor other)
	{
		return (object)this == (object)other || ((object)other is not null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(rawKey, other.rawKey) && EqualityComparer<string>.Default.Equals(category, other.category) && EqualityComparer<string>.Default.Equals(displayName, other.displayName) && EqualityComparer<string>.Default.Equals(unit, other.unit) && EqualityComparer<string>.Default.Equals(metricKey, other.metricKey));
	}

	/// <summary>
	/// Makes a shallow copy: the new instance shares the same immutable string references.
	/// </summary>
	public CounterDescriptor Clone()
	{
		return new CounterDescriptor(this);
	}

	CounterDescriptor(CounterDescriptor original)
	{
		rawKey = original.rawKey;
		category = original.category;
		displayName = original.displayName;
		unit = original.unit;
		metricKey = original.metricKey;
	}

	public void Deconstruct(out string rawKey, out string category, out string displayName, out string unit, out string metricKey)
	{
		rawKey = RawKey;
		category = Category;
		displayName = DisplayName;
		unit = Unit;
		metricKey = MetricKey;
	}
}
