/*
 * xUnit tests that copy customer.dbf or city.dbf from the build output into a fresh temporary
 * folder and open them through cDBServer. They check navigation, field reads, writes reaching the
 * file, deletion, filters, locate, eval, indexes with scopes and seek, relations, locks and info
 * queries. Each test instance gets its own folder, which Dispose deletes, so files changed by one
 * test never reach another. Walk turns a pass from GoTop to Eof into the string of visited record
 * numbers, and assertions compare that string against expected orders.
 */
using System;
using System.IO;
using Classmate;
using XSharp;
using Xunit;

public class cDBServerTests : IDisposable
{
	private static readonly __Usual NIL = __Usual._NIL;
	private readonly string cDir = Directory.CreateTempSubdirectory().FullName;

	public void Dispose() => Directory.Delete(cDir, true);

	private cDBServer Open(string cName = "customer", bool lShared = true, bool lReadOnly = false, __Array aRDDs = null)
	{
		string cFile = Path.Combine(cDir, cName + ".dbf");
		// A second Open of the same name within one test reuses the existing copy, so two servers
		// share one file, as LocksBetweenServers needs.
		if (!File.Exists(cFile))
		{
			File.Copy(AppContext.BaseDirectory + cName + ".dbf", cFile);
		}
		cDBServer oServer = new();
		Assert.True(oServer.Open(cFile, "", lShared, lReadOnly, aRDDs));
		return oServer;
	}

	/// <summary>
	/// The implicit conversion from Func&lt;__Usual&gt; wraps the lambda so it can be passed
	/// wherever a code block is expected.
	/// </summary>
	private static __Usual Block(Func<__Usual> bBlock) => bBlock;

	private static string Walk(cDBServer oServer)
	{
		string cRecords = "";
		// Numbers are joined without separators, so "24315" means records 2, 4, 3, 1 and 5.
		for (oServer.GoTop(); !oServer.Eof; oServer.Skip(1))
		{
			cRecords += oServer.RecNo;
		}
		return cRecords;
	}

	[Fact]
	public void OpenAndClose()
	{
		cDBServer oFirst = Open(), oSecond = Open("city");
		// With an empty alias, each server is expected to get a generated alias numbered in
		// opening order.
		Assert.Equal(("_XYZ1", "_XYZ2"), (oFirst.Alias, oSecond.Alias));
		Assert.True(oFirst.Close() && oSecond.Close() && !oFirst.Open(cDir + "/none.dbf", ""));
	}

	[Fact]
	public void OpenThroughAdvantageRdd()
	{
		cDBServer oServer = Open(aRDDs: (__Array)Classmate_Rdd.Functions.AXDBFCDX);
		Assert.Equal(("AXDBFCDX", "12345", true), (oServer.RDDName, Walk(oServer), oServer.Close()));
	}

	[Fact]
	public void Move()
	{
		cDBServer oServer = Open();
		// Skip(-1) from record 1 stays there with Bof set, and skipping past the last record
		// leaves RecNo at LastRec + 1, which is 6 for 5 records.
		Assert.True(oServer.Skip(-1) && oServer.Bof && oServer.RecNo == 1 && oServer.GoBottom() && oServer.Skip(1) && oServer.Eof && oServer.RecNo == 6);
		Assert.True(oServer.GoTo(3) && oServer.LastRec == 5 && oServer.Close());
	}

	[Fact]
	public void ReadFields()
	{
		cDBServer oServer = Open();
		// The __Array indexer counts from 0, so DBStruct[3][2] is the width of field 4, BALANCE,
		// while FieldName and FieldPos count from 1.
		Assert.True(oServer.FieldGetSym(new __Symbol("age")) == 40 && ((__Array)oServer.DBStruct[3])[2] == 8 && oServer.FieldPos("BALANCE") == 4 && oServer.FieldName(2) == "CITY");
		Assert.True(oServer.FieldWidth(1) == 10 && oServer.FieldTypeUsual(3) == 1 && oServer.FieldTypeUsual(4) == 3);
		Assert.Throws<XSharp.Error>(() => oServer.FieldName(7));
		oServer.Close();
	}

	[Fact]
	public void ChangesReachTheFile()
	{
		cDBServer oServer = Open();
		// Append moves to the new blank record, and Commit writes it, so LUpdate reports today.
		Assert.True(oServer.Append(true) && oServer.FieldPutSym(new __Symbol("age"), 7) && oServer.Commit() && oServer.LUpdate.dValue == DateTime.Today && oServer.Close());
		oServer = Open(lReadOnly: true);
		Assert.True(oServer.GoBottom() && oServer.FieldGet(3) == 7 && !oServer.FieldPut(3, 8) && oServer.Close());
	}

	[Fact]
	public void DeleteAndRecall()
	{
		cDBServer oServer = Open(lShared: false);
		Assert.True(oServer.GoTo(2) && oServer.Delete() && oServer.Deleted && oServer.Recall() && !oServer.Deleted && oServer.Delete());
		// Pack drops the deleted record 2 and renumbers the rest, so four records remain.
		Assert.True(oServer.Pack() && Walk(oServer) == "1234" && oServer.Zap() && oServer.LastRec == 0 && oServer.Close());
	}

	[Fact]
	public void Filter()
	{
		cDBServer oServer = Open();
		Assert.True(oServer.SetFilter(Block(() => oServer.FieldGet(3) == 25), "") && Walk(oServer) == "24" && oServer.ClearFilter() && Walk(oServer) == "12345" && oServer.Close());
	}

	[Fact]
	public void Locate()
	{
		cDBServer oServer = Open();
		// Continue resumes after the current record with the stored condition, and when nothing
		// more matches it returns false at Eof.
		Assert.True(oServer.Locate(Block(() => oServer.FieldGet(3) == 25), NIL, 0, NIL, false) && oServer.Found && oServer.RecNo == 2 && oServer.Continue() && oServer.RecNo == 4 && !oServer.Continue() && oServer.Eof);
		oServer.LocateCondition = Block(() => oServer.FieldGet(2) == "BER");
		Assert.True(oServer.GoTop() && oServer.Continue() && oServer.RecNo == 3 && oServer.ClearLocate() && oServer.Close());
	}

	[Fact]
	public void Eval()
	{
		cDBServer oServer = Open();
		string cRecords = "";
		__Usual bAdd = Block(() => cRecords += oServer.RecNo);
		// Trace of "413": the first Eval starts at 4 and stops when RecNo reaches 5, the second
		// checks only records 1 and 2 and only record 1 passes field 6, and the third visits
		// record 3 alone.
		Assert.True(oServer.GoTo(4) && oServer.Eval(bAdd, NIL, Block(() => oServer.RecNo < 5), NIL, NIL, true) && oServer.Eval(bAdd, Block(() => oServer.FieldGet(6)), NIL, 2, NIL, false));
		Assert.True(oServer.Eval(bAdd, NIL, NIL, NIL, 3, false) && cRecords == "413" && oServer.Close());
	}

	[Fact]
	public void IndexesAndSeek()
	{
		cDBServer oServer = Open();
		__Usual bAge = Block(() => oServer.FieldGet(3));
		// The age order is 2, 4, 3, 1, 5. No key equals 30, so a soft seek lands on the next
		// higher key at record 3, and a hard seek ends at Eof.
		Assert.True(oServer.OrdCreate("ages", "AGE", "", bAge, false, null) && Walk(oServer) == "24315" && !oServer.Seek(30, true) && oServer.RecNo == 3 && !oServer.Seek(30, false) && oServer.Eof);
		// The unique order keeps one record per key, so record 4, which shares its age with record
		// 2, drops out.
		Assert.True(oServer.OrdCreate("ages", "UAGE", "", bAge, true, null) && Walk(oServer) == "2315" && oServer.ClearIndex("ages", NIL) && Walk(oServer) == "12345");
		Assert.True(oServer.SetIndex("ages", NIL) && oServer.SetOrder("ages", "UAGE") && Walk(oServer) == "2315" && oServer.OrdDestroy("ages", "UAGE") && oServer.Reindex() && Walk(oServer) == "12345" && oServer.Close());
	}

	[Fact]
	public void Scopes()
	{
		cDBServer oServer = Open();
		oServer.OrdCreate("names", "NAME", "", Block(() => oServer.FieldGet(1)), false, null);
		oServer.OrdScope(0, "B");
		oServer.OrdScope(1, "J");
		// The scope B to J leaves records 3 and 2. Seek("Jo") matches a longer key by its first
		// two characters, and OrdScope(1, NIL) returns the previous bottom, "J".
		Assert.True(Walk(oServer) == "32" && oServer.Seek("Jo", false) && oServer.RecNo == 2 && oServer.OrdInfo(39, "", NIL) == "B" && oServer.OrdScope(1, NIL) == "J" && oServer.Close());
	}

	[Fact]
	public void Relations()
	{
		cDBServer oCustomer = Open(), oCity = Open("city");
		oCity.OrdCreate("city", "CODE", "", Block(() => oCity.FieldGet(1)), false, null);
		// After the skip to record 2, the city table should sit on record 3, whose CODE matches
		// that customer's CITY.
		Assert.True(oCustomer.SetRelation(oCity.Alias, Block(() => oCustomer.FieldGet(2)), "CITY") && oCustomer.Skip(1) && oCity.RecNo == 3);
		Assert.True(oCustomer.RelationWorkArea(1) == oCity.Area && oCustomer.ClearRelation() && oCustomer.Relation(1) == "" && oCustomer.Close() && oCity.Close());
	}

	[Fact]
	public void LocksBetweenServers()
	{
		cDBServer oFirst = Open(), oSecond = Open();
		// While the first server holds record 2, the second can neither lock it nor the file, nor
		// delete it.
		Assert.True(oFirst.RLock(2) && oFirst.RLock(3) && oFirst.RLockList.Length == 2 && !oSecond.RLock(2) && !oSecond.FLock() && oSecond.GoTo(2) && !oSecond.Delete());
		// Once the second server holds a file lock, the first cannot lock any record, and Pack is
		// refused on a shared open.
		Assert.True(oFirst.Unlock(NIL) && oSecond.Delete() && oSecond.FLock() && !oFirst.RLock(1) && !oFirst.Pack() && oFirst.Close() && oSecond.Close());
	}

	[Fact]
	public void Information()
	{
		cDBServer oServer = Open();
		// On a shared open, Info(20) is false until FLock succeeds.
		Assert.True(!(bool)oServer.Info(20) && oServer.FLock() && (bool)oServer.Info(20) && oServer.GoTo(2) && oServer.Delete());
		Assert.True(oServer.RecordInfo(1, NIL) == true);
		Assert.Throws<XSharp.Error>(() => oServer.Info(99));
		Assert.Throws<XSharp.Error>(() => oServer.OrdInfo(1, "", NIL));
		oServer.Close();
	}
}
