// Stand-in for the X# runtime's workarea functions and its DBF driver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace XSharp.RT;

public static class Functions
{
	public class DBF
	{
		internal string cFile, cAlias, cRdd, cFilter = "";
		internal bool lShared, lReadOnly, lBof, lFound, lHot;
		internal int nRec, nArea;
		internal byte[] aHead;
		internal List<byte[]> aRecs;
		internal List<(string cName, char cType, int nLen, int nDec, int nPos)> aFields = new();
		internal __Usual bFilter, bFor, bWhile, xTop, xBottom;
		internal List<Order> aOrders = new();
		internal Order oFocus;
		internal List<(DBF oChild, __Usual bKey, string cText)> aRelations = new();
		internal SortedSet<int> aLocks = new();
	}

	internal record Order(string cBag, string cTag, __Usual bKey, bool lUnique)
	{
		internal bool lOpen = true;
	}

	[ThreadStatic] private static List<DBF> aAreas;
	[ThreadStatic] private static Stack<uint> aStack;
	[ThreadStatic] private static uint nSelect;

	private static List<DBF> Areas => aAreas ??= new() { null };

	private static DBF Area(uint n) => n < Areas.Count ? Areas[(int)n] : null;

	private static DBF Cur => Area(nSelect);

	private static bool Same(string c, string d) => string.Equals(c, d, StringComparison.OrdinalIgnoreCase);

	private static bool In(int n) => n >= 1 && n <= Cur.aRecs.Count;

	private static byte[] Rec(int n) => In(n) ? Cur.aRecs[n - 1] : Encoding.Latin1.GetBytes(new string(' ', BitConverter.ToUInt16(Cur.aHead, 10)));

	private static int Record(__Usual nRec) => nRec.IsNil ? Cur.nRec : (int)nRec;

	private static bool Bad(uint n) => n < 1 || n > Cur.aFields.Count;

	private static __Usual Eval(__Usual b) => ((Func<__Usual>)b.o)();

	private static bool Is(__Usual b) => b.IsNil || (bool)Eval(b);

	private static int Cmp(__Usual a, __Usual b) => a.o is string c && b.o is string d ? string.CompareOrdinal(c, d) : a.IsNum && b.IsNum ? a.Num.CompareTo(b.Num) : Comparer<object>.Default.Compare(a.o, b.o);

	private static int Compare(__Usual k, __Usual x) => x.IsNil ? 0 : Cmp(k.o is string c && x.o is string d && c.Length > d.Length ? c[..d.Length] : k, x);

	private static bool Done(Action f)
	{
		f();
		return true;
	}

	private static bool Change(bool lAllowed, Action f)
	{
		if (!lAllowed || Cur.lReadOnly)
		{
			return false;
		}
		f();
		return Cur.lHot = true;
	}

	private static bool Answer<T>(bool lKnown, ref T x, Func<T> f)
	{
		if (lKnown)
		{
			x = f();
		}
		return lKnown;
	}

	public static void __pushWorkarea(int n)
	{
		(aStack ??= new()).Push(nSelect);
		nSelect = (uint)n;
	}

	public static void __popWorkarea() => nSelect = aStack.Pop();

	public static T __AreaEval<T>(int n, Func<T> f)
	{
		if (Area((uint)n) == null)
		{
			return default;
		}
		__pushWorkarea(n);
		T x = f();
		__popWorkarea();
		return x;
	}

	public static uint VoDbGetSelect() => nSelect;

	public static bool VoDbSelect(uint n, out uint nOld)
	{
		nOld = nSelect;
		nSelect = n;
		return true;
	}

	public static int Select(string cAlias) => Math.Max(0, Areas.FindIndex(o => Same(o?.cAlias, cAlias)));

	public static string VoDbAlias(uint n) => Area(n)?.cAlias ?? "";

	public static string VoDbRddName() => Cur.cRdd;

	public static bool VoDbUseArea(bool lNew, object oDriver, string cFile, string cAlias, bool lShared, bool lReadOnly)
	{
		DBF o = oDriver is Type oType ? (DBF)Activator.CreateInstance(oType) : new();
		cFile = Path.GetFullPath(cFile);
		if (!File.Exists(cFile) || Select(cAlias) > 0 || Areas.Any(a => Same(a?.cFile, cFile) && !(lShared && a.lShared)))
		{
			return false;
		}
		// The whole table is read into memory here and written back only when VoDbCommit runs,
		// which closing also does. X#'s DBF driver instead reads and writes records in the file
		// itself.
		byte[] b = File.ReadAllBytes(cFile);
		int nHead = BitConverter.ToUInt16(b, 8);
		for (int i = 32, nPos = 1; b[i] != 13; nPos += b[i + 16], i += 32)
		{
			o.aFields.Add((Encoding.Latin1.GetString(b, i, 11).Split('\0')[0], (char)b[i + 11], b[i + 16], b[i + 17], nPos));
		}
		(o.aRecs, o.aHead, o.cFile, o.cAlias, o.cRdd, o.lShared, o.lReadOnly) = (b[nHead..].Chunk(BitConverter.ToUInt16(b, 10)).Take(BitConverter.ToInt32(b, 4)).ToList(), b[..nHead], cFile, cAlias, oDriver as string ?? o.GetType().Name, lShared, lReadOnly);
		if (Areas.IndexOf(null, 1) < 0)
		{
			Areas.Add(null);
		}
		nSelect = (uint)(o.nArea = Areas.IndexOf(null, 1));
		Areas[o.nArea] = o;
		return VoDbGoTop();
	}

	public static bool VoDbCommit()
	{
		DBF o = Cur;
		if (o.lHot)
		{
			DateTime d = DateTime.Today;
			(o.aHead[1], o.aHead[2], o.aHead[3], o.lHot) = ((byte)(d.Year - 1900), (byte)d.Month, (byte)d.Day, false);
			BitConverter.GetBytes(o.aRecs.Count).CopyTo(o.aHead, 4);
			File.WriteAllBytes(o.cFile, o.aHead.Concat(o.aRecs.SelectMany(r => r)).Append((byte)26).ToArray());
		}
		return true;
	}

	public static bool VoDbCloseArea() => VoDbCommit() && Done(() => Areas[(int)nSelect] = null);

	public static __Date LUpdate() => new(new DateTime(1900 + Cur.aHead[1], Cur.aHead[2], Cur.aHead[3]));

	public static uint FCount() => (uint)Cur.aFields.Count;

	public static uint FieldPos(string cName) => (uint)(Cur.aFields.FindIndex(f => Same(f.cName, cName)) + 1);

	public static uint FieldPosSym(__Symbol sym) => FieldPos(sym.ToString());

	public static __Array DbStruct() => new(Cur.aFields.Select(f => (__Usual)new __Array(f.cName, f.cType.ToString(), f.nLen, f.nDec)).ToArray());

	public static bool VoDbFieldInfo(uint nOrdinal, uint n, ref __Usual x) => Answer(!Bad(n) && nOrdinal is >= 1 and <= 4, ref x, () => ((__Array)DbStruct()[(int)n - 1])[(int)nOrdinal - 1]);

	public static bool VoDbFieldGet(uint n, ref __Usual x) => Answer(!Bad(n), ref x, () =>
	{
		var f = Cur.aFields[(int)n - 1];
		string c = Encoding.Latin1.GetString(Rec(Cur.nRec), f.nPos, f.nLen);
		// In this stub, memo fields and any other unlisted type come back as the field's raw text,
		// whereas X# reads a memo field's contents from its memo file.
		return f.cType switch
		{
			'N' when f.nDec == 0 => int.TryParse(c, out int i) ? i : 0,
			'N' => double.TryParse(c, CultureInfo.InvariantCulture, out double d) ? d : 0.0,
			'D' => new __Date(DateTime.TryParseExact(c, "yyyyMMdd", null, 0, out DateTime t) ? t : default),
			'L' => "TtYy".Contains(c[0]),
			_ => c
		};
	});

	public static bool VoDbFieldPut(uint n, __Usual x) => Change(!Bad(n) && In(Cur.nRec), () =>
	{
		var f = Cur.aFields[(int)n - 1];
		string c = x.o switch
		{
			__Date d => d.dValue.ToString("yyyyMMdd"),
			bool l => l ? "T" : "F",
			string s => s,
			_ => x.Num.ToString("F" + f.nDec, CultureInfo.InvariantCulture).PadLeft(f.nLen)
		};
		Encoding.Latin1.GetBytes(c.PadRight(f.nLen), 0, f.nLen, Rec(Cur.nRec), f.nPos);
	});

	public static bool VoDbAppend(bool lReleaseLocks) => Change(true, () =>
	{
		if (lReleaseLocks)
		{
			Cur.aLocks.Clear();
		}
		Cur.aRecs.Add(Rec(0));
		Cur.aLocks.Add(Cur.aRecs.Count);
	}) && Go(Cur.aRecs.Count);

	public static bool VoDbDelete() => Mark('*');

	public static bool VoDbRecall() => Mark(' ');

	private static bool Mark(char c) => Change(In(Cur.nRec), () => Rec(Cur.nRec)[0] = (byte)c);

	public static bool VoDbDeleted() => Rec(Cur.nRec)[0] == '*';

	public static bool VoDbPack() => Change(!Cur.lShared, () => Cur.aRecs.RemoveAll(r => r[0] == '*')) && VoDbGoTop();

	public static bool VoDbZap() => Change(!Cur.lShared, Cur.aRecs.Clear) && VoDbGoTop();

	private static List<(int r, __Usual k)> Keyed()
	{
		DBF o = Cur;
		Order oOrder = Focus;
		int nOld = o.nRec;
		var a = new List<(int r, __Usual k)>();
		for (o.nRec = 1; o.nRec <= o.aRecs.Count; o.nRec++)
		{
			__Usual k = oOrder == null ? default : Eval(oOrder.bKey);
			if (Is(o.bFilter) && (oOrder == null || Compare(k, o.xTop) >= 0 && Compare(k, o.xBottom) <= 0))
			{
				a.Add((o.nRec, k));
			}
		}
		o.nRec = nOld;
		var aSorted = a.OrderBy(t => t.k, Comparer<__Usual>.Create(Cmp));
		return (oOrder?.lUnique == true ? aSorted.DistinctBy(t => t.k) : aSorted).ToList();
	}

	private static List<int> Rows() => Keyed().ConvertAll(t => t.r);

	private static int Pos(List<int> a) => a.IndexOf(Cur.nRec) is int i && i >= 0 ? i : a.Count;

	private static bool Go(int n)
	{
		DBF o = Cur;
		(o.nRec, o.lBof) = (In(n) ? n : o.aRecs.Count + 1, false);
		foreach (var (oChild, bKey, _) in o.aRelations)
		{
			__Usual x = Eval(bKey);
			__AreaEval(oChild.nArea, () => Focus == null ? Go((int)x) : VoDbSeek(x, false));
		}
		return true;
	}

	private static bool Move(Func<List<int>, int> fIndex)
	{
		var a = Rows();
		int i = fIndex(a);
		Go(i < 0 ? a.FirstOrDefault() : i < a.Count ? a[i] : 0);
		Cur.lBof = i < 0 || a.Count == 0;
		return true;
	}

	public static bool VoDbGoTop() => Move(a => 0);

	public static bool VoDbGoBottom() => Move(a => a.Count - 1);

	public static bool VoDbSkip(int n) => Move(a => Pos(a) + n);

	public static bool VoDbGoto(__Usual n) => Go((int)n);

	public static bool VoDbBof() => Cur.lBof;

	public static bool VoDbEof() => !In(Cur.nRec);

	public static uint VoDbRecno() => (uint)Cur.nRec;

	public static int VoDbLastRec() => Cur.aRecs.Count;

	public static bool VoDbSetFilter(__Usual bCondition, string cCondition) => Done(() => (Cur.bFilter, Cur.cFilter) = (bCondition, cCondition));

	public static bool VoDbClearFilter() => VoDbSetFilter(default, "");

	public static string VoDbFilter() => Cur.cFilter;

	private static bool Scan(__Usual bFor, __Usual bWhile, __Usual nNext, __Usual nRecord, bool lRest, Func<bool> fStop)
	{
		var a = nRecord.IsNil ? Rows() : new List<int> { (int)nRecord };
		for (int i = lRest ? Pos(a) : 0, n = 0; i < a.Count && Go(a[i]) && Is(bWhile) && ((int)nNext == 0 || n++ < (int)nNext); i++)
		{
			if (Is(bFor) && fStop())
			{
				return Cur.lFound = true;
			}
		}
		Go(0);
		return Cur.lFound = false;
	}

	public static bool VoDbLocate(__Usual bFor, __Usual bWhile, __Usual nNext, __Usual nRecord, bool lRest) => Done(() => (Cur.bFor, Cur.bWhile) = (bFor, bWhile)) && Scan(bFor, bWhile, nNext, nRecord, lRest, () => true);

	public static bool VoDbContinue() => VoDbSkip(1) && Scan(Cur.bFor, Cur.bWhile, default, default, true, () => true);

	public static bool VoDbSetLocate(__Usual bFor) => Done(() => Cur.bFor = bFor);

	public static bool VoDbClearLocate() => Done(() => Cur.bFor = Cur.bWhile = default);

	public static bool VoDbFound() => Cur.lFound;

	public static bool VoDbSetFound(bool lFound) => Done(() => Cur.lFound = lFound);

	public static bool VoDbEval(__Usual bBlock, __Usual bFor, __Usual bWhile, __Usual nNext, __Usual nRecord, bool lRest) => Done(() => Scan(bFor, bWhile, nNext, nRecord, lRest, () =>
	{
		Eval(bBlock);
		return false;
	}));

	private static Order Focus => Cur.oFocus is Order o && o.lOpen && Cur.aOrders.Contains(o) ? o : null;

	private static List<Order> Bag(string cBag) => Cur.aOrders.FindAll(o => string.IsNullOrEmpty(cBag) || Same(o.cBag, cBag));

	private static Order Find(__Usual cOrder)
	{
		var a = Cur.aOrders.Where(o => o.lOpen);
		return cOrder.o is string c ? a.FirstOrDefault(o => Same(o.cTag, c)) : a.ElementAtOrDefault((int)cOrder - 1);
	}

	/// <summary>
	/// The order lives only in memory, and cKey and oInfo are ignored, unlike X#, which writes the
	/// order to an index file on disk.
	/// </summary>
	public static bool VoDbOrdCreate(string cBag, __Usual cTag, string cKey, __Usual bKey, bool lUnique, RDD.Support.DbOrderCondInfo oInfo) => Done(() => Cur.aOrders.Add(Cur.oFocus = new(cBag, (string)cTag, bKey, lUnique))) && VoDbGoTop();

	public static bool VoDbOrdListClear(string cBag, __Usual cOrder) => Done(() => Bag(cBag).ForEach(o => o.lOpen = false));

	public static bool VoDbOrdListAdd(string cBag, __Usual cOrder)
	{
		var a = Bag(cBag);
		a.ForEach(o => o.lOpen = true);
		return a.Count > 0;
	}

	public static bool VoDbOrdDestroy(string cBag, __Usual cOrder) => Cur.aOrders.Remove(Find(cOrder));

	public static bool VoDbOrdSetFocus(string cBag, __Usual cOrder, out string cPrevious)
	{
		cPrevious = Focus?.cTag ?? "";
		Cur.oFocus = Find(cOrder);
		return Cur.oFocus != null || cOrder.IsNil;
	}

	/// <summary>
	/// This only moves to the top, while X# rebuilds the open index files; this stub recomputes
	/// keys on every move anyway.
	/// </summary>
	public static bool VoDbOrdListRebuild() => VoDbGoTop();

	/// <summary>
	/// This is always .CDX in this stub, while X# reports the extension of the current driver, such
	/// as .NTX for DBFNTX.
	/// </summary>
	public static string VoDbOrdBagExt() => ".CDX";

	public static bool VoDbSeek(__Usual x, bool lSoft)
	{
		var a = Keyed();
		int i = a.FindIndex(t => Compare(t.k, x) >= 0);
		Cur.lFound = i >= 0 && Compare(a[i].k, x) == 0;
		return Go(i >= 0 && (Cur.lFound || lSoft) ? a[i].r : 0);
	}

	public static void OrdScope(int nScope, __Usual x) => (nScope == 0 ? ref Cur.xTop : ref Cur.xBottom) = x;

	public static bool VoDbOrderInfo(uint nOrdinal, string cBag, __Usual cOrder, ref __Usual x) => Answer(nOrdinal is 39 or 40, ref x, () => nOrdinal == 39 ? Cur.xTop : Cur.xBottom);

	public static bool VoDbSetRelation(string cAlias, __Usual bKey, string cText, string cName) => Area((uint)Select(cAlias)) is DBF o && Done(() => Cur.aRelations.Add((o, bKey, cText))) && Go(Cur.nRec);

	public static bool VoDbRelation(uint n, ref string cText) => Answer(n >= 1 && n <= Cur.aRelations.Count, ref cText, () => Cur.aRelations[(int)n - 1].cText);

	public static uint VoDbRSelect(uint n) => (uint)(Cur.aRelations.ElementAtOrDefault((int)n - 1).oChild?.nArea ?? 0);

	public static bool VoDbClearRelation() => Done(Cur.aRelations.Clear);

	private static bool Lock(int n)
	{
		DBF o = Cur;
		// Locks here are checked only against other workareas of the same thread and set no
		// operating-system lock, so other processes never see them, unlike with X#'s DBF driver.
		return !Areas.Any(a => a != o && Same(a?.cFile, o.cFile) && a.aLocks.Any(k => k == 0 || n == 0 || k == n)) && (o.aLocks.Add(n) || true);
	}

	public static bool VoDbRlock(__Usual nRec) => Lock(Record(nRec));

	public static bool VoDbFlock() => Lock(0);

	public static bool VoDbUnlock(__Usual nRec) => Cur.aLocks.RemoveWhere(k => nRec.IsNil || k == (int)nRec) >= 0;

	public static __Array DbRLockList() => new(Cur.aLocks.Where(k => k > 0).Select(k => (__Usual)k).ToArray());

	public static bool VoDbInfo(uint nOrdinal, ref __Usual x) => Answer(nOrdinal == 20, ref x, () => !Cur.lShared || Cur.aLocks.Contains(0));

	public static bool VoDbRecordInfo(uint nOrdinal, __Usual nRec, ref __Usual x) => Answer(nOrdinal is 1 or 2, ref x, () => nOrdinal == 1 ? Rec(Record(nRec))[0] == '*' : Cur.aLocks.Contains(Record(nRec)));

	public static int UsualType(__Usual u) => u.o switch { null => 0, int => 1, __Date => 2, double => 3, __Array => 5, string => 7, bool => 8, _ => 9 };

	public static int ALen(__Array a) => a.Length;

	/// <summary>
	/// This only pads, whereas X# fills the result with asterisks when the number does not fit in
	/// nLen.
	/// </summary>
	public static string Str(double n, int nLen, int nDec) => n.ToString("F" + nDec, CultureInfo.InvariantCulture).PadLeft(nLen);
}
