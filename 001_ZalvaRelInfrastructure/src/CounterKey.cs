/*
 * Immutable pair of a generation string and a raw key, with value equality over both fields by
 * ordinal comparison, so it can key dictionaries and be matched against other keys. Hashing,
 * ToString, Clone and Deconstruct use the two fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Sampling;

sealed class CounterKey : IEquatable<CounterKey>
{
	public CounterKey(string generation, string rawKey)
	{
		this.generation = generation;
		this.rawKey = rawKey;
	}

	readonly string generation;
	readonly string rawKey;

	private Type EqualityContract =>
		typeof(CounterKey);

	public string Generation
	{
		get => generation;
		init => generation = value;
	}

	public string RawKey
	{
		get => rawKey;
		init => rawKey = value;
	}

	/// <summary>
	/// Produces text such as CounterKey { Generation = g, RawKey = r }.
	/// </summary>
	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("CounterKey");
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
		builder.Append("Generation");
		builder.Append(" = ");
		builder.Append(Generation);
		builder.Append(", ");
		builder.Append("RawKey");
		builder.Append(" = ");
		builder.Append(RawKey);
		return true;
	}

	public static bool operator !=(CounterKey left, CounterKey right)
	{
		return !(left == right);
	}

	public static bool operator ==(CounterKey left, CounterKey right)
	{
		// A null left operand is equal only to a null right operand.
		return (object)left == (object)right || (left is not null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// The hash starts from the type, then folds in generation and then rawKey with the
		// multiplier -1521134295.
		return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(generation)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(rawKey);
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as CounterKey);
	}

	public bool Equals(CounterKey other)
	{
		// Both fields must match exactly, including case, and null equals only null. Field order
		// matters, so (a, b) is not equal to (b, a).
		return (object)this == (object)other || ((object)other is not null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(generation, other.generation) && EqualityComparer<string>.Default.Equals(rawKey, other.rawKey));
	}

	public CounterKey Clone()
	{
		return new CounterKey(this);
	}

	CounterKey(CounterKey original)
	{
		generation = original.generation;
		rawKey = original.rawKey;
	}

	public void Deconstruct(out string generation, out string rawKey)
	{
		generation = Generation;
		rawKey = RawKey;
	}
}
