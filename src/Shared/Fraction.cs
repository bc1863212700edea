/*
 * Holds an exact fraction as a reduced long pair with a positive denominator. Every constructor
 * ends in Set, which reduces the pair and moves any sign to the numerator, and the operators
 * compute in BigInteger before handing their result to Set. Equals and GetHashCode reduce again on
 * their own, so they agree even for values written through the public setters.
 */
using System;
using System.Numerics;

namespace Telrovik.Shared
{
	/// <summary>
	/// An exact rational number, kept reduced with a positive denominator; stored as a complex type.
	/// </summary>
	public class Fraction
	{
		public Fraction() : this(0, 1)
		{
		}

		public Fraction(int numerator, int denominator) : this((BigInteger)numerator, denominator)
		{
		}

		/// <summary>
		/// Takes the decimal exactly, e.g. 0.3m gives 3/10.
		/// </summary>
		public Fraction(decimal value)
		{
			// The loop scales by 10 until no fractional digits remain: 2.50m becomes 25 over 10,
			// which Set reduces to 5/2.
			BigInteger denominator = 1;
			while (value != decimal.Truncate(value))
			{
				value *= 10;
				denominator *= 10;
			}
			Set(new BigInteger(value), denominator);
		}

		private Fraction(BigInteger numerator, BigInteger denominator)
		{
			Set(numerator, denominator);
		}

		public long Numerator { get; set; }
		public long Denominator { get; set; }

		private void Set(BigInteger numerator, BigInteger denominator)
		{
			if (denominator.IsZero)
			{
				throw new DivideByZeroException();
			}
			// Multiplying the GCD by the denominator's sign moves any minus sign to the numerator:
			// -6/-4 gives a divisor of -2 and so 3/2. A zero numerator gives 0/1.
			var divisor = BigInteger.GreatestCommonDivisor(numerator, denominator) * denominator.Sign;
			Numerator = (long)(numerator / divisor);
			Denominator = (long)(denominator / divisor);
		}

		public static explicit operator Fraction(decimal value) => new Fraction(value);

		/// <summary>
		/// Goes through decimal, so 0.2d gives 1/5.
		/// </summary>
		public static explicit operator Fraction(double value) => new Fraction((decimal)value);

		public static Fraction operator +(Fraction a, Fraction b) =>
			new Fraction((BigInteger)a.Numerator * b.Denominator + (BigInteger)b.Numerator * a.Denominator, (BigInteger)a.Denominator * b.Denominator);

		/// <summary>
		/// Dividing by a zero fraction makes the new denominator zero, so Set throws
		/// DivideByZeroException.
		/// </summary>
		public static Fraction operator /(Fraction a, Fraction b) =>
			new Fraction((BigInteger)a.Numerator * b.Denominator, (BigInteger)a.Denominator * b.Numerator);

		public static bool operator ==(Fraction a, Fraction b) => a is null ? b is null : a.Equals(b);

		public static bool operator !=(Fraction a, Fraction b) => !(a == b);

		public override bool Equals(object obj) =>
			obj is Fraction other && (BigInteger)Numerator * other.Denominator == (BigInteger)other.Numerator * Denominator;

		public override int GetHashCode()
		{
			var divisor = BigInteger.GreatestCommonDivisor(Numerator, Denominator) * Math.Sign(Denominator);
			return HashCode.Combine(Numerator / divisor, Denominator / divisor);
		}

		public override string ToString() => $"{Numerator}/{Denominator}";
	}
}
