// Stand-in for the X# runtime's values: what Classmate.Rdd and its callers use.
using System;

namespace XSharp
{
	public readonly struct __Usual
	{
		internal readonly object o;
		private __Usual(object oValue) => o = oValue;
		public static readonly __Usual _NIL = default;
		internal bool IsNil => o == null;
		internal bool IsNum => o is int or double;
		internal double Num => Convert.ToDouble(o);
		public static implicit operator __Usual(bool l) => new(l);
		public static implicit operator __Usual(int n) => new(n);
		public static implicit operator __Usual(uint n) => new((int)n);
		public static implicit operator __Usual(double n) => new(n);
		public static implicit operator __Usual(string c) => new(c);
		public static implicit operator __Usual(__Array a) => new(a);
		public static implicit operator __Usual(__Date d) => new(d);
		public static implicit operator __Usual(Func<__Usual> b) => new(b);
		public static explicit operator bool(__Usual u) => (bool)u.o;
		public static explicit operator int(__Usual u) => Convert.ToInt32(u.o);
		public static explicit operator string(__Usual u) => (string)u.o;
		public static explicit operator __Array(__Usual u) => (__Array)u.o;
		public static bool operator ==(__Usual a, __Usual b) => a.IsNum && b.IsNum ? a.Num == b.Num : Equals(a.o, b.o);
		public static bool operator !=(__Usual a, __Usual b) => !(a == b);
		public override bool Equals(object oOther) => oOther is __Usual u && this == u;
		public override int GetHashCode() => IsNum ? Num.GetHashCode() : o?.GetHashCode() ?? 0;
		public override string ToString() => o?.ToString() ?? "NIL";
	}

	public class __Array(params __Usual[] aValues)
	{
		public __Usual this[int n] => aValues[n];
		public int Length => aValues.Length;
	}

	public readonly record struct __Date(DateTime dValue) : IComparable
	{
		public int CompareTo(object oOther) => dValue.CompareTo(((__Date)oOther).dValue);
		public override string ToString() => dValue.ToString("yyyy-MM-dd");
	}

	public class __Symbol(string cName)
	{
		public override string ToString() => cName;
	}

	/// <summary>
	/// This carries only a message in this stub, whereas X#'s Error also has properties such as
	/// GenCode, SubCode and SubSystem.
	/// </summary>
	public class Error(string cMessage = null) : Exception(cMessage);
}

namespace XSharp.Core
{
	public static class Functions
	{
		public static string AllTrim(string c) => c.Trim();
	}
}

namespace XSharp.RDD.Support
{
	public class DbOrderCondInfo;
}
